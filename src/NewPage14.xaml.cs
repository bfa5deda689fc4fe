/*
 * Builds and runs an order-entry page for five product categories. The layout is assembled in
 * code, the order panel loads production master data from the IPUpload server, and buttons compute
 * a total, add sub-orders and send the finished order through metod. While the panel is open,
 * three background loops (form, melt, diffuser) poll once a second and, once a start time in
 * Mehtod plus 10 or 11 seconds has passed, post a pause for the first item of a snapshot list back
 * to the main thread. Each pause handler sends the remaining undated items to the IPMitso server,
 * shows the returned list and restarts its loop. The loops share busy flags and generation
 * counters, so a stop must come before a start for a restart to take effect.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;


namespace BrireLor;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class NewPage14 : ContentPage, System.ComponentModel.INotifyPropertyChanged
{

    // Свойство для заголовка
    public string Title { get; set; } = "Создание заказа";

    public ObservableCollection<ListTovar> ListTovars { get; set; } = new ObservableCollection<ListTovar>();

    /// <summary>
    /// Bound by name to all five category lists. It is refilled when the order panel opens,
    /// filtered by the html comment command, and replaced wholesale by PodogrevGreenChange.
    /// </summary>
    public ObservableCollection<ITable> DataItems { get; set; } = new ObservableCollection<ITable>();
    /// <summary>
    /// Bound by name to the sub-order list in the sub-order block.
    /// </summary>
    public ObservableCollection<ITable> PodZakItems { get; set; } = new ObservableCollection<ITable>();

    /// <summary>
    /// Holds container names taken from the master data, one entry per Containersdrain record;
    /// duplicates are kept and each one is walked again by PodogrevGreenChange.
    /// </summary>
    public ObservableCollection<Masteracontainer> DataItemsCont1 { get; set; } = new ObservableCollection<Masteracontainer>();
    /// <summary>
    /// Working copies of the master records. Their statuses are advanced after a successful
    /// sub-order add and then shown through DataItems.
    /// </summary>
    public ObservableCollection<Masteracontainer> DataItems1 { get; set; } = new ObservableCollection<Masteracontainer>();
    /// <summary>
    /// Starts as 0 and 1 and is sent unchanged with every sub-order and order request.
    /// </summary>
    public List<int> Masterdole { get; set; }

    /// <summary>
    /// InitializeComponent must run before anything else because it creates every control field
    /// that UpdateWindows and the handlers touch.
    /// </summary>
    public NewPage14()
	{
        // Инициализация компонентов UI
        Title = "Создание заказа";
		InitializeComponent();
        // Инициализация списка с двумя элементами
        Masterdole = new List<int> {
                0,
                1
            };
        // Each server address comes from Preferences when its key exists, and otherwise from a
        // local loopback default with its own port.
        if (Preferences.ContainsKey("urlnew"))
        {
            IPUpload = Preferences.Get("urlnew", string.Empty);
        }
        else
        {
            IPUpload = "http://127.0.0.1:4350/";
        }
        if (Preferences.ContainsKey("IPMitso"))
        {
            IPMitso = Preferences.Get("IPMitso", string.Empty);
        }
        else
        {
            IPMitso = "http://127.0.0.1:4352/";
        }
        UpdateWindows();
    }

    /// <summary>
    /// Base address used only by the three pause posts in TimeFormPause, TimeMeltPause and
    /// TimeDiffuPause.
    /// </summary>
    public string IPMitso; 

    /// <summary>
    /// Base address for the master-data fetch, the sub-order call and the order creation.
    /// </summary>
    public string IPUpload;

    /// <summary>
    /// The flag keeps the melt loop running, and the counter is raised on each start so that a loop
    /// from an earlier start exits even if the flag was raised again before it looked. Example:
    /// loop 1 holds gen 1; a stop and a restart raise the counter to 2, and loop 1 then fails gen
    /// == _meltLoopGen on its next check.
    /// </summary>
    private bool _isBusyMelt = false;
    private int _meltLoopGen = 0;
    

    /// <summary>
    /// Same flag-and-generation pair, here for the form loop.
    /// </summary>
    private bool _isBusyForm = false;
    private int _formLoopGen = 0;
    

    /// <summary>
    /// Same flag-and-generation pair, here for the diffuser loop.
    /// </summary>
    private bool _isBusyDiffu = false;
    private int _diffuLoopGen = 0;

    /// <summary>
    /// Two-way bound to the comment editor's text; the TextChanged handler also assigns it
    /// directly.
    /// </summary>
    public string UserText { get; set; }
   
    /// <summary>
    /// Bound to the editor's HeightRequest and set only when an html line is stripped from the
    /// comment.
    /// </summary>
    public double EditorHeight { get; set; }
    /// <summary>
    /// Carries the sub-order, order and pause-post calls. Its static members hold the start times
    /// and pause lengths that the loops compare against.
    /// </summary>
    Mehtod metod = new ();
    M m = new M ();

   
    /// <summary>
    /// Resets the page to an empty order: all five category lists, the comment and the hidden
    /// sub-order block. SumZak is not cleared here; the cancel handler clears it itself.
    /// </summary>
    public void UpdateWindows()
    {
        
        
        ContView.ItemsSource = null;
        CarView.ItemsSource = null;
        MeltsView.ItemsSource = null;
        FormView.ItemsSource = null;
        DiffuView.ItemsSource = null;
        Commentariy.Text = string.Empty;

        PodZakBlock.IsVisible = false;
        
       
        
    }

    /// <summary>
    /// When the editor text has more than one line and its last line contains a key named html,
    /// that line is consumed as a command. DataItems drops items whose Type equals the line's first
    /// key, plus every container and auto item. The editor height becomes 20 per remaining line
    /// plus 60, and the text is written back without the command line. Example: "note\nhtml:1, a:b"
    /// removes html, container and auto items, sets EditorHeight to 80 and leaves "note".
    /// </summary>
    private void Commentariy_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A null new value is ignored.
        if (e.NewTextValue == null) { } 
        else
        {

            var input = e.NewTextValue;
            var lines = input.Split('\n');  // Разделяем текст по строкам
            // A single line is never parsed, so a command only takes effect from the second line
            // on.
            if (lines.Length == 1)
            {
                UserText = input;
            }
            else
            {
                var lastLine = lines[lines.Length - 1]; // Берём последнюю строку
                // Parts that do not split into exactly two pieces at colons are dropped. Example:
                // "a:b:c" yields nothing.
                var keyValuePairs = lastLine
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => part.Trim().Split(':'))
                    .Where(pair => pair.Length == 2)
                    .Select(pair => new
                    {
                        Key = pair[0].Trim(),
                        Value = pair[1].Trim()
                    })
                    .ToList();
                // Matching html ignores case and may hit any pair on the line, but the Type
                // removed below is always the key of the first pair.
                if (keyValuePairs.Any(p => p.Key.ToLower() == "html"))
                {
                    if (DataItems != null)
                    {
                        var list = DataItems.ToList().Where(d => d.Type != keyValuePairs[0].Key && d.Type != "container" && d.Type != "auto").ToList();
                        DataItems.Clear();
                        foreach (var item in list)
                        {
                            DataItems.Add(item);
                        }


                    }
                    // Example: three lines give (3 - 1) * 20 + 60 = 100.
                    EditorHeight = (lines.Length - 1) * 20 + 60;
                    // Сохраняем оставшиеся строки
                    var remainingLines = lines.Take(lines.Length - 1);
                    // Writing the shortened text back raises TextChanged again. With one line
                    // fewer, the text is either parsed again or, once only one line is left,
                    // stored in UserText.
                    string newInput = string.Join("\n", remainingLines);  // Объединяем оставшиеся строки

                    // Записываем новый текст обратно в Editor
                    Commentariy.Text = newInput;
                }
                else
                {
                    UserText = input; // Если условия не выполнены, меняем текст
                }
            }
        }
    }

    // Для формового отдела
    public async Task StartBusyFormTimer()
    {
        // The guard makes a second start do nothing while the loop runs. The snapshot comes from
        // whatever FormView shows right now; if it shows nothing, the list is empty and the loop
        // never fires a pause.
        if (!_isBusyForm)
        {
            #pragma warning disable CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            CrutchForm = new(FormView.ItemsSource?.Cast<FormaGrafic>() ?? new List<FormaGrafic>());
            #pragma warning restore CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            // The returned task completes only when the loop ends, so callers in this class do not
            // await it.
            await System.Threading.Tasks.Task.Run(async () =>
            {
                _isBusyForm = true;
                // The generation taken here identifies this loop; any later start raises the
                // counter and makes this loop leave at its next check.
                var gen = System.Threading.Interlocked.Increment(ref _formLoopGen);
                
                while (_isBusyForm && gen == _formLoopGen)
                {
                    // Fires once 11 seconds have passed after Mehtod.TimeFormStart. Example: a
                    // start 30 s from now fires on the first tick at least 41 s from now. If the
                    // pause does not move the start forward, the condition stays true on later
                    // ticks.
                    if (Mehtod.TimeFormStart.AddSeconds(11) <= DateTime.Now)
                    {
                        var forms = CrutchForm.FirstOrDefault();
                        if (forms != null)
                        {
                            // The pause touches views, so it runs on the main thread. The call is
                            // not awaited, which keeps the loop on its one-second rhythm while the
                            // pause works.
                            _ = MainThread.InvokeOnMainThreadAsync(() => TimeFormPause(forms.id.ToString()));
                            
                        }
                        
                        


                    }
                    // One-second poll; a stop or a newer start is noticed within about that time.
                    await System.Threading.Tasks.Task.Delay(1000);
                }
            });
        }
    }
    /// <summary>
    /// Snapshot read only by the form loop. It is retaken whenever StartBusyFormTimer passes its
    /// guard, including the restart at the end of TimeFormPause, so it then holds the list the
    /// server returned.
    /// </summary>
    List<FormaGrafic> CrutchForm = new List<FormaGrafic>(); // костыль

    // Для формового отдела
    public void StopBusyFormTimer()
    {
        // Only lowers the flag; the running loop exits at its next check.
        _isBusyForm = false;
    }

    // Для мелтсов метод принятия задач мелтсов
    public async Task StartBusyMeltTimer()
    {
        // Same scheme as the form loop, but for melts: it compares against Mehtod.TimeMeltStart
        // and reads the CrutchMelt snapshot.
        if (!_isBusyMelt)
        {
#pragma warning disable CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            CrutchMelt = new(MeltsView.ItemsSource?.Cast<MeltsGrafic>() ?? new List<MeltsGrafic>());
#pragma warning restore CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            await System.Threading.Tasks.Task.Run(async () =>
            {
                _isBusyMelt = true;
                var gen = System.Threading.Interlocked.Increment(ref _meltLoopGen);
                while (_isBusyMelt && gen == _meltLoopGen)
                {

                    // The offset is 10 seconds here, against 11 for forms.
                    if (Mehtod.TimeMeltStart.AddSeconds(10) <= DateTime.Now)
                    {
                        var melt = CrutchMelt.FirstOrDefault();
                        if (melt != null)
                        {
                            _ = MainThread.InvokeOnMainThreadAsync(() => TimeMeltPause(melt.id.ToString()));
                            
                        }
                            
                    }
                    await System.Threading.Tasks.Task.Delay(1000);
                }
            });
        }
    }
    /// <summary>
    /// Snapshot read only by the melt loop; it is retaken on every start that passes the guard.
    /// </summary>
    List<MeltsGrafic> CrutchMelt = new List<MeltsGrafic>(); // костыль

    // Для мелтсов
    public void StopBusyMeltTimer()
    {
        _isBusyMelt = false;
    }

    // Для диффузоров
    public async Task StartBusyDiffuTimer()
    {
        // Same scheme again for diffusers, using Mehtod.TimeDiffuStart and the CrutchDiffu
        // snapshot.
        if (!_isBusyDiffu)
        {
#pragma warning disable CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            CrutchDiffu = new(DiffuView.ItemsSource?.Cast<DiffuGrafic>() ?? new List<DiffuGrafic>());
#pragma warning restore CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            await System.Threading.Tasks.Task.Run(async () =>
            {
                _isBusyDiffu = true;
                var gen = System.Threading.Interlocked.Increment(ref _diffuLoopGen);
                while (_isBusyDiffu && gen == _diffuLoopGen)
                {
                    if (Mehtod.TimeDiffuStart.AddSeconds(10) <= DateTime.Now)
                    {
                        var diffu = CrutchDiffu.FirstOrDefault();
                        if (diffu != null)
                        {
                            // Diffuser items are identified by idDiffu rather than id.
                            _ = MainThread.InvokeOnMainThreadAsync(() => TimeDiffuPause(diffu.idDiffu.ToString()));
                            
                        }
                            
                    }
                    await System.Threading.Tasks.Task.Delay(1000);
                }
            });
        }
    }
    List<DiffuGrafic> CrutchDiffu = new List<DiffuGrafic>(); // костыль

    // Для диффузоров
    public void StopBusyDiffuTimer()
    {
        _isBusyDiffu = false;
    }

    //Пауза времени для формового производства
    public async Task TimeFormPause(string id)
    {
        // Stops the loop first so it cannot post another pause while this one awaits the server.
        // Next, the paused item is removed by id, items that already have a DateList are left out,
        // and the rest go to IPMitso. The view is cleared before the post and only shows the
        // server's list, mapped with ToMain, if one comes back. Example: items 5, 7 and 9 with
        // only 9 dated, paused on 5, send just item 7.
        PodZakvisible();
        StopBusyFormTimer();
        if (FormView.ItemsSource != null)
        {
            // Convert.ToInt32 runs for each item and throws FormatException if id is not an
            // integer string; ids from the loop come from id.ToString().
            var list = FormView.ItemsSource.Cast<FormaGrafic>().ToList()
                    .Where(a => a.id != Convert.ToInt32(id))
                    .ToList();

            if (list != null)
            {
                var all = list.Where(a => a.DateList == null).ToList();
                FormView.ItemsSource = null;
                // If the post throws, the rest of this method is skipped and the fault stays in
                // the task the loop discarded. The view then stays cleared and the form loop stays
                // stopped.
                var formasPost = await metod.FormasFormTimePause(all, IPMitso);
                if (formasPost != null)
                {
                    var UpFormGraf = formasPost.Select(f => f.ToMain()).ToList();
                    FormView.ItemsSource = UpFormGraf;
                }
            }
            // Moves the next form start forward before the loop restarts, so the restarted loop
            // compares against the new value.
            FormTimeStart(0);
            
        }
        // The restart retakes the snapshot from the list just shown.
        StartBusyFormTimer();
    }

    //Пауза времени для мелтсов
    public async Task TimeMeltPause(string id)
    {
        // Same sequence as TimeFormPause, for melts, posting through MeltyMeltTimePause.
        PodZakvisible();
        StopBusyMeltTimer();
        if (MeltsView.ItemsSource != null)
        {
            var list = MeltsView.ItemsSource.Cast<MeltsGrafic>().ToList()
                    .Where(a => a.id != Convert.ToInt32(id))
                    .ToList();
            
            if (list != null)
            {
                var all = list.Where(a => a.DateList == null).ToList();
                MeltsView.ItemsSource = null;
                var meltysPost = await metod.MeltyMeltTimePause(all, IPMitso);
                if (meltysPost != null)
                {
                    var UpMeltyGraf = meltysPost.Select(m => m.ToMain()).ToList();
                    MeltsView.ItemsSource = UpMeltyGraf;
                }
            }
            // MeltTimeStart only reschedules while MeltPauseOpt is 0.
            MeltTimeStart(0);

        }
        StartBusyMeltTimer();
    }

    //Пауза времени для Диффузоров
    public async Task TimeDiffuPause(string id)
    {
        // Same sequence for diffusers, matched by idDiffu. Unlike the form and melt pauses, it
        // does not reschedule a start time, so Mehtod.TimeDiffuStart keeps its value across
        // restarts.
        PodZakvisible();
        StopBusyDiffuTimer();
        if (DiffuView.ItemsSource != null)
        {
            var list = DiffuView.ItemsSource.Cast<DiffuGrafic>().ToList()
                    .Where(a => a.idDiffu != Convert.ToInt32(id))
                    .ToList();
            
            if (list != null)
            {
                var all = list.Where(a => a.DateList == null).ToList();
                DiffuView.ItemsSource = null;
                var diffusPost = await metod.DiffufuDiffuTimePause(all, IPMitso);
                if (diffusPost != null)
                {
                    var UpDiffuGraf = diffusPost.Select(f => f.ToMain()).ToList();
                    DiffuView.ItemsSource = UpDiffuGraf;
                }
            }
            
        }
        StartBusyDiffuTimer();
    }

    // Фоновый метод
    void FormTimeStart(int opt)
    {
        
        // While FormPauseTime is positive, each run sets a new start time and records it in TimeForma
        // as arrayForma 1.
        if (Mehtod.FormPauseTime > 0)
        {
            // If no arrayForma 1 entry exists, the start is now plus the pause. Otherwise the
            // start is the last such entry's time plus the pause.
            var newForma = TimeForma.FirstOrDefault(f => f.arrayForma == 1);
            if (newForma == null)
            {
                Mehtod.TimeFormStart = DateTime.Now.AddSeconds(Mehtod.FormPauseTime);
            }
            else
            {
                var fForma = TimeForma.LastOrDefault(f => f.arrayForma == 1);
                if (fForma == null)
                {
                    Mehtod.TimeFormStart = DateTime.Now.AddSeconds(Mehtod.FormPauseTime);
                }
                else
                {
                    // Example: with FormPauseTime 30 and the last form entry at time T, the new
                    // start is T + 30 s. If T + 30 s is already more than 11 s in the past, the
                    // restarted loop fires on its first tick.
                    Mehtod.TimeFormStart = fForma.dateTime.AddSeconds(Mehtod.FormPauseTime);
                }
            }
            // Each call appends an entry, so TimeForma grows by one entry per scheduled form
            // start.
            TimeForma.Add(new TimeFormGraf
            {
                arrayForma = 1,
                dateTime = Mehtod.TimeFormStart,
                IdTask = "",
                NameTask = null,
                xz = 1
            });
            // The argument opt is never read.
        }
    }
    /// <summary>
    /// Опт =0 есть задачи 1-нет задач
    /// </summary>
    /// <param name="opt"></param>
    void MeltTimeStart(int opt)
    {
        
        // The opt parameter is not read here; only MeltPauseOpt decides whether this runs.
        if (MeltPauseOpt == 0) {
            if (Mehtod.MeltPauseTime > 0)
            {
                // Melt starts share the TimeForma list with form starts; arrayForma 0 marks melt
                // entries and 1 marks form entries.
                var newMelt = TimeForma.FirstOrDefault(f => f.arrayForma == 0);

                if (newMelt == null)
                {
                    Mehtod.TimeMeltStart = DateTime.Now.AddSeconds(Mehtod.MeltPauseTime);
                }
                else
                {
                    var fForma = TimeForma.LastOrDefault(f => f.arrayForma == 0);
                    if (fForma == null)
                    {
                        Mehtod.TimeMeltStart = DateTime.Now.AddSeconds(Mehtod.MeltPauseTime);
                    }
                    else
                    {
                        // Chains from the last melt entry, as for forms. Example: last entry at T
                        // with MeltPauseTime 20 gives T + 20 s.
                        Mehtod.TimeMeltStart = fForma.dateTime.AddSeconds(Mehtod.MeltPauseTime);
                    }

                }
                TimeForma.Add(new TimeFormGraf
                {
                    arrayForma = 0,
                    dateTime = Mehtod.TimeMeltStart,
                    IdTask = "",
                    NameTask = null,
                    xz = 1
                });
            }
        }
    }
    /// <summary>
    /// Gate read by MeltTimeStart; nothing in this class assigns it another value.
    /// </summary>
    int MeltPauseOpt = 0;
    void DiffuTimeStart(int opt)
    {

    }

    /// <summary>
    /// Запись в итоговую цену заказа
    /// </summary>
    public async Task Summatoric()
    {
        // Rebuilds the total from zero on every call. For each category view that has items,
        // quantity times unit price is summed, and then the percentage from
        // Parameters.GetParameters() is added, rounded to whole units. Example: a subtotal of 1500
        // with procent 10 adds 1500 / 100 * 10 = 150, giving 1650. A view holding items of another
        // type makes Cast throw, and Poschit_Clicked shows that as an alert.
        Summa = 0;

        if (ContView.ItemsSource != null)
        {
#pragma warning disable CS8604 // Возможно, аргумент-ссылка, допускающий значение NULL.
            var GetContViewGraf = ContView.ItemsSource.Cast<AddPodZakContGraf>().ToList();
#pragma warning restore CS8604 // Возможно, аргумент-ссылка, допускающий значение NULL.
            if (GetContViewGraf.Count > 0)
            {
                Summa += GetContViewGraf.Sum(g => g.howmany * g.PriceCont);
            }
        }
        if (CarView.ItemsSource != null)
        {
#pragma warning disable CS8604 // Возможно, аргумент-ссылка, допускающий значение NULL.
            var GetCarViewGraf = CarView.ItemsSource.Cast<AddPodZakCarGraf>().ToList();
#pragma warning restore CS8604 // Возможно, аргумент-ссылка, допускающий значение NULL.
            if (GetCarViewGraf.Count > 0)
            {
                Summa += GetCarViewGraf.Sum(g => g.howmany * g.PriceCar);
            }
        }

        if (MeltsView.ItemsSource != null)
        {
#pragma warning disable CS8604 // Возможно, аргумент-ссылка, допускающий значение NULL.
            var GetMeltsViewGraf = MeltsView.ItemsSource.Cast<MeltsGrafic>().ToList();
#pragma warning restore CS8604 // Возможно, аргумент-ссылка, допускающий значение NULL.
            if (GetMeltsViewGraf.Count > 0)
            {
                Summa += GetMeltsViewGraf.Sum(g => g.howmany * g.Price);
            }
        }

        if (FormView.ItemsSource != null)
        {
#pragma warning disable CS8604 // Возможно, аргумент-ссылка, допускающий значение NULL.
            var GetFormViewGraf = FormView.ItemsSource.Cast<FormaGrafic>().ToList();
#pragma warning restore CS8604 // Возможно, аргумент-ссылка, допускающий значение NULL.
            if (GetFormViewGraf.Count > 0)
            {
                Summa += GetFormViewGraf.Sum(g => g.howmany * g.Price);
            }
        }

        if (DiffuView.ItemsSource != null)
        {
#pragma warning disable CS8604 // Возможно, аргумент-ссылка, допускающий значение NULL.
            var GetDiffuViewGraf = DiffuView.ItemsSource.Cast<DiffuGrafic>().ToList();
#pragma warning restore CS8604 // Возможно, аргумент-ссылка, допускающий значение NULL.

            if (GetDiffuViewGraf.Count > 0)
            {
                Summa += GetDiffuViewGraf.Sum(g => g.howmany * g.Price);
            }
        }

        var findParametrs = Parameters.GetParameters();
        // With no parameters, the subtotal is shown without a surcharge.
        if (findParametrs != null)
        {
            Summa += Math.Round(Summa / 100 * findParametrs.procent, 0);
        }
        // Button_Clicked_2 sends this field's text as it stands, so the order carries this total
        // only if the total was computed last and the field was not edited afterwards.
        SumZak.Text = Summa.ToString();
    }

    // Подзаказ вкл откл
    public void PodZakvisible()
    {
        // Called before totals and pauses so that a stale sub-order list does not stay on screen.
        PodZakBlock.IsVisible = false;
        PodZakazView.ItemsSource = null;
    }

    // смайлики 
    private void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        // The gesture parameter is appended to the end of the comment, and the change goes through
        // Commentariy_TextChanged like typed text.
        var a = e.Parameter as string;
        Commentariy.Text = Commentariy.Text + a;
    }

    //Добавить в заказ
    bool _isProcessing = false;
    /// <summary>
    /// _isProcessing drops taps that arrive while an earlier add is still awaiting the server. The
    /// request carries the picker selections, the current sub-order list, both master lists and
    /// Masterdole. A null result shows nothing, and a false flag shows the server's message.
    /// </summary>
    private async void Button_Clicked_4(object sender, EventArgs e)
    {
        if (_isProcessing)
            return;
        _isProcessing = true;
        try
        {
            var category = CategoriaPicker.SelectedItem as string;
            var numKol = PodZakKolv.Text;
            var voskPicker = VoskPicker.SelectedItem as string;
            var otdushkaPicker = OtdushkaPicker.SelectedItem as string;
            var ConteinerPicker1 = ConteinerPicker.SelectedItem as string;
            
            var FitilPicker1 = FitilPicker.SelectedItem as string;
            #pragma warning disable CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            var podzakazGraf = PodZakazView.ItemsSource;
            #pragma warning restore CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            var result = await metod.AddPodZakaz(category, numKol, voskPicker, otdushkaPicker, ConteinerPicker1, FitilPicker1, podzakazGraf, DataItemsCont1.ToList(), DataItems1.ToList(), Masterdole, IPUpload, m);

            if (result != null)
            {
                if (result.flag)
                {
                    // On success, the status colors are recalculated before the local master lists
                    // are cleared. PodogrevGreenChange reads DataItemsCont1 and DataItems1, so it
                    // sees them still filled here.
                    PodZakazView.ItemsSource = null;
                    PodogrevGreenChange(CategoriaPicker.SelectedItem as string);
                    DataItemsCont1.Clear();
                    DataItems1.Clear();
                    #pragma warning disable CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
                    // The server's list replaces the old one, so the view shows the sub-orders as
                    // they stand after this add.
                    PodZakazView.ItemsSource = result.Podzakaz;
                    #pragma warning restore CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
                }
                else
                {
                    await DisplayAlert("Ошибка", result.message, "OK");
                }
                    
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Ошибка", ex.Message, "Ok");
        } 
        finally
        {
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Advances statuses on the DataItems1 objects and then shows them through DataItems. For
    /// container candles, each name in DataItemsCont1 moves the first status-1 item of that Type to
    /// 2, and then the first status-2 item of that Type to 3. The same two steps then run once for
    /// the auto and container types. Both searches go in list order, so one item can go from 1 to 3
    /// in a single call. Example: [A status 1, B status 2] ends as A 3, B 2.
    /// </summary>
    void PodogrevGreenChange (string? category)
    {
        var dataCont = DataItemsCont1.ToList();
        var dataItems = DataItems1.ToList();
        if (category == "контейнерные свечи")
        {
            var strCont = dataCont.Select(dc => dc.Container).ToList();
            foreach (var cont in strCont)
            {
                var itemFirst = dataItems.FirstOrDefault(item => item.status == 1 && item.Type == cont);
                if (itemFirst != null)
                {
                    itemFirst.status = 2;
                }
                var itemSecond = dataItems.FirstOrDefault(item => item.status == 2 && item.Type == cont);
                if (itemSecond != null)
                {
                    itemSecond.status = 3;
                }
            }
            var itemAutoHeat = dataItems.FirstOrDefault(item => item.status == 1 && (item.Type == "auto" || item.Type == "container"));
            if (itemAutoHeat != null)
            {
                itemAutoHeat.status = 2;
            }
            var itemAutoHeat2 = dataItems.FirstOrDefault(item => item.status == 2 && (item.Type == "auto" || item.Type == "container"));
            if (itemAutoHeat2 != null)
            {
                itemAutoHeat2.status = 3;
            }
            // DataItems is replaced wholesale, which also brings back items the html comment
            // command had removed.
            DataItems.Clear();
            foreach (var item in dataItems)
            {
                DataItems.Add(item);
            }
        }
        else
        {
            // Other categories skip the per-container pass and only advance the auto and container
            // items.
            var itemFirst = dataItems.FirstOrDefault(item => item.status == 1 && (item.Type == "auto" || item.Type == "container"));
            if (itemFirst != null)
            {
                itemFirst.status = 2;
            }
            var itemSecond = dataItems.FirstOrDefault(item => item.status == 2 && (item.Type == "auto" || item.Type == "container"));
            if (itemSecond != null)
            {
                itemSecond.status = 3;
            }
            DataItems.Clear();
            foreach (var item in dataItems)
            {
                DataItems.Add(item);
            }
        }
    }
    
    //Отмена
    private void Button_Clicked_1(object sender, EventArgs e)
    {
        // Clears the order lists, comment and total, and UpdateWindows also hides the sub-order
        // block. Customer fields, pickers and the date keep their values.
        ContView.ItemsSource = null;
        CarView.ItemsSource = null;
        MeltsView.ItemsSource = null;
        FormView.ItemsSource = null;
        DiffuView.ItemsSource = null;
        Commentariy.Text = string.Empty;
        SumZak.Text = string.Empty;
        UpdateWindows();
    }

    // контейнерные свечи
    private void Button_Clicked(object sender, EventArgs e)
    {
        // Only one category list is visible at a time; each of the five category buttons shows its
        // own list and hides the other four.
        ContView.IsVisible = true;
        CarView.IsVisible = false;
        MeltsView.IsVisible = false;
        FormView.IsVisible = false;
        DiffuView.IsVisible = false;
    }
    //автомобильный парфюм
    private void Button_Clicked_5(object sender, EventArgs e)
    {
        ContView.IsVisible = false;
        CarView.IsVisible = true;
        MeltsView.IsVisible = false;
        FormView.IsVisible = false;
        DiffuView.IsVisible = false;
    }
    //мелтсы
    private void Button_Clicked_6(object sender, EventArgs e)
    {
        ContView.IsVisible = false;
        CarView.IsVisible = false;
        MeltsView.IsVisible = true;
        FormView.IsVisible = false;
        DiffuView.IsVisible = false;
    }

    //формовые свечи
    private void Button_Clicked_7(object sender, EventArgs e)
    {
        ContView.IsVisible = false;
        CarView.IsVisible = false;
        MeltsView.IsVisible = false;
        FormView.IsVisible = true;
        DiffuView.IsVisible = false;
    }

    //диффузоры
    private void Button_Clicked_8(object sender, EventArgs e)
    {
        ContView.IsVisible = false;
        CarView.IsVisible = false;
        MeltsView.IsVisible = false;
        FormView.IsVisible = false;
        DiffuView.IsVisible = true;
    }

    //под заказ
    bool _isProcessing1 = false;
    private async void Button_Clicked_9(object sender, EventArgs e)
    {
        // With no sub-order list, the block simply opens. Otherwise the first item's image is
        // checked: if it is formiruetsa.png, the block is closed and cleared and an alert asks the
        // user to retry. An empty list makes statusPod[0] throw, and the catch shows that as an
        // alert.
        if (_isProcessing1)
            return;
        _isProcessing1 = true;
        try
        {
            if (PodZakazView.ItemsSource != null)
            {
                PodZakBlock.IsVisible = true;
                var statusPod = PodZakazView.ItemsSource.Cast<PodZakazGraf>().ToList();
                var image = statusPod[0].Podpodzakaz;
                if (image == "formiruetsa.png")
                {
                    PodZakBlock.IsVisible = false;
                    PodZakazView.ItemsSource = null;
                    await DisplayAlert("Подзаказ формируется", "повторите попытку через 20сек.", "Ок");
                }
            }
            else
            {
                PodZakBlock.IsVisible = true;
            }

        }
        catch (Exception ex) 
        {
            await DisplayAlert ("Ошибка", ex.Message, "OK");
        } 
        finally 
        {
            _isProcessing1 = false;
        }
    }

    

    /// <summary>
    /// Создать заказ
    /// </summary>
    bool _isProcessing2 = false;
    private async void Button_Clicked_2(object sender, EventArgs e)
    {
        if (_isProcessing2)
            return;
        _isProcessing2 = true;
        try
        {
            var Client1 = Client.Text;
            var Contact1 = Contact.Text;
            // Two-digit day and month and a four-digit year, separated by dots; a null date gives
            // null.
            var dateZak1 = dateZak.Date?.ToString("dd.MM.yyyy");
            var Delivery1 = Delivery.SelectedItem as string;
            var SumZak1 = SumZak.Text;
            #pragma warning disable CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            // Each null list is replaced by an empty typed list, so AddZakaz always receives a
            // collection for every category and for the sub-orders.
            var GetContViewGraf = ContView.ItemsSource ?? new List<AddPodZakContGraf>();
            #pragma warning restore CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            #pragma warning disable CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            var GetCarViewGraf = CarView.ItemsSource ?? new List<AddPodZakCarGraf>();
            #pragma warning restore CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            #pragma warning disable CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            var GetMeltsViewGraf = MeltsView.ItemsSource ?? new List<MeltsGrafic>();
            #pragma warning restore CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            #pragma warning disable CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            var GetFormViewGraf = FormView.ItemsSource ?? new List<FormaGrafic>();
            #pragma warning restore CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            #pragma warning disable CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            var GetDiffuViewGraf = DiffuView.ItemsSource ?? new List<DiffuGrafic>();
            #pragma warning restore CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            var Payment1 = Payment.SelectedItem as string;
            #pragma warning disable CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            var PodZakazView1 = PodZakazView.ItemsSource ?? new List<PodZakazGraf>();
            #pragma warning restore CS8620 // Аргумент нельзя использовать для параметра из-за различий в допустимости значений NULL для ссылочных типов.
            var Commentariy1 = Commentariy.Text;
            // On a non-null response, the message is shown, and then the lists, comment and total
            // are cleared. Customer, contact, date, delivery and payment stay filled for the next
            // order. A null response leaves everything in place.
            var respons = await metod.AddZakaz(Client1, Contact1, dateZak1, Delivery1, SumZak1, GetContViewGraf, GetCarViewGraf, GetMeltsViewGraf, GetFormViewGraf, GetDiffuViewGraf, Payment1, PodZakazView1, Commentariy1, Masterdole, IPUpload);
            if (respons != null)
            {
                await DisplayAlert("Заказ №: ", respons.Message, "Ок");

                ContView.ItemsSource = null;
                CarView.ItemsSource = null;
                MeltsView.ItemsSource = null;
                FormView.ItemsSource = null;
                DiffuView.ItemsSource = null;
                Commentariy.Text = null;
                SumZak.Text = null;
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Ошибка", ex.Message, "Ok");
        }
        finally
        {
            _isProcessing2 = false;
        }
    }

    /// <summary>
    /// Посчитать
    /// </summary>
    bool _isProcessing3 = false;
    /// <summary>
    /// Closes the sub-order block and then recomputes the total; errors from Summatoric become an
    /// alert.
    /// </summary>
    private async void Poschit_Clicked(object sender, EventArgs e)
    {
        if (_isProcessing3)
            return;
        _isProcessing3 = true;
        try
        {
            PodZakvisible();
            await Summatoric();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Ошибка", ex.Message, "Ok");
        }
        finally
        {
            _isProcessing3 = false;
        }
    }

    
    // отобразить данные
    bool _isProcessing4 = false;

    /// <summary>
    /// Toggles the order-data panel. Opening it fetches master data, stops all three loops, clears
    /// the three lists and reschedules form and melt starts before refilling. The loops therefore
    /// restart against fresh start times and fresh snapshots.
    /// </summary>
    private async void Button_Clicked_3(object sender, EventArgs e)
    {
        if (_isProcessing4)
            return;
        _isProcessing4 = true;
        try
        {
            if (dataProd.IsVisible == false)
            {
                // The fetch runs before anything is stopped or cleared, so a failed fetch leaves
                // the page as it was and goes to the alert.
                var Data = await m.GetIndicatorMassterAsync(IPUpload);
                StopBusyDiffuTimer();
                StopBusyFormTimer();
                StopBusyMeltTimer();
           
                DataItems.Clear();
                DataItems1.Clear();
                DataItemsCont1.Clear();
                // With a positive pause time, each of these schedules the next start time.
                FormTimeStart(1); MeltTimeStart(1); DiffuTimeStart(1);
                // A null result leaves the lists empty, the panel hidden and all three loops
                // stopped.
                if (Data != null)
                {
                    foreach (var item in Data)
                    {

                        // Each container record becomes two equal objects: one in DataItems for
                        // display, and one in DataItems1 whose statuses PodogrevGreenChange
                        // advances.
                        foreach (var item2 in item.Containers)
                        {
                            DataItems.Add(new ITable
                            {
                                Id = item2.Id,
                                Type = item2.Type,
                                name = item2.Name,
                                status = item2.Status,
                                dateseconds = item2.DateSeconds
                            });
                            DataItems1.Add(new Masteracontainer
                            {
                                Id = item2.Id,
                                Type = item2.Type,
                                name = item2.Name,
                                status = item2.Status,
                                dateseconds = item2.DateSeconds
                            });
                        }
                        // Only the TypeTask name is kept; PodogrevGreenChange walks these names.
                        foreach (var item3 in item.Containersdrain)
                        {
                            DataItemsCont1.Add(new Masteracontainer { Container = item3.TypeTask });
                        }
                    }
                    dataProd.IsVisible = true;
                    Data_prod.Text = "Пост";


                    // Not awaited: each call returns at its first await while its loop keeps
                    // running. Each loop snapshots whatever its category view shows at this
                    // moment.
                    StartBusyDiffuTimer();
                    StartBusyFormTimer();
                    StartBusyMeltTimer();

                }
            }
            else
            {
                // Closing only hides the panel and resets the button text; the loops keep running.
                Data_prod.Text = "Посмотреть";
                dataProd.IsVisible = false;
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Ошибка", ex.Message, "Ok");
        }
        finally
        {
            _isProcessing4 = false;
        }
    }

    // Выбор категории
    private void CategoriaPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Sets the quantity hint: 600 for the first and fifth categories, 200 for the three in
        // between. No selection leaves the hint as it was.
        if (CategoriaPicker.SelectedIndex == 0)
        {
            PodZakKolv.Placeholder = "600";
        }
        else if (CategoriaPicker.SelectedIndex == 1)
        {
            PodZakKolv.Placeholder = "200";
        }
        else if (CategoriaPicker.SelectedIndex == 2)
        {
            PodZakKolv.Placeholder = "200";
        }
        else if (CategoriaPicker.SelectedIndex == 3)
        {
            PodZakKolv.Placeholder = "200";
        }
        else if (CategoriaPicker.SelectedIndex == 4)
        {
            PodZakKolv.Placeholder = "600";
        }
    }

    /// <summary>
    /// Wax and fragrance exclude each other: choosing one disables and clears the other. Clearing
    /// the fragrance index raises its own handler, which finds no selection and re-enables the wax
    /// picker. Clearing the wax picker re-enables fragrance.
    /// </summary>
    void VoskPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        var selected = VoskPicker.SelectedItem as string; // или другой тип, зависит от источника
        if (string.IsNullOrEmpty(selected))
        {
            OtdushkaPicker.IsEnabled = true;
        }
        else
        {
            OtdushkaPicker.IsEnabled = false;
            OtdushkaPicker.SelectedIndex = -1; // сброс выбора
        }
    }

    /// <summary>
    /// Mirror of VoskPicker_SelectedIndexChanged with the two pickers swapped.
    /// </summary>
    void OtdushkaPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        var selected = OtdushkaPicker.SelectedItem as string; // или другой тип, зависит от источника
        if (string.IsNullOrEmpty(selected))
        {
            VoskPicker.IsEnabled = true;
        }
        else
        { 
            VoskPicker.IsEnabled = false;
            VoskPicker.SelectedIndex = -1; // сброс выбора
        }
    }

    // Элементы разметки
    Button Data_prod;
    /// <summary>
    /// These control fields are assigned only in InitializeComponent, so any use before it runs
    /// finds them null.
    /// </summary>
    Grid dataProd;
    Entry Client;
    Entry Contact;
    DatePicker dateZak;
    Picker Delivery;
    Entry SumZak;
    Button Poschit;
    Picker Payment;
    /// <summary>
    /// Its text is bound two-way to UserText, and its height to EditorHeight, by property name.
    /// </summary>
    Editor Commentariy;
    /// <summary>
    /// All five category lists are bound to DataItems by property name, as PodZakazView is to
    /// PodZakItems. Renaming those properties breaks the bindings without a compile error.
    /// </summary>
    CollectionView ContView;
    CollectionView CarView;
    CollectionView MeltsView;
    CollectionView FormView;
    CollectionView DiffuView;
    StackLayout PodZakBlock;
    Picker CategoriaPicker;
    Entry PodZakKolv;
    Picker VoskPicker;
    Picker OtdushkaPicker;
    Picker ConteinerPicker;
    Picker FitilPicker;
    CollectionView PodZakazView;

    // Разметка страницы
    private void InitializeComponent()
    {
        SetValue(TitleProperty, "Создание заказа");

        var mainStack = new StackLayout { Orientation = StackOrientation.Vertical };

        Data_prod = new Button { Text = "Данные заказа", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        Data_prod.Clicked += Button_Clicked_3;
        mainStack.Children.Add(Data_prod);

        // Данные заказа
        dataProd = new Grid
        {
            Padding = new Thickness(5),
            IsVisible = false,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
        };

        var clientStack = new StackLayout { Orientation = StackOrientation.Vertical, Margin = new Thickness(5, 5, 5, 5) };
        clientStack.Children.Add(new Label { Text = "Заказчик: ", TextColor = Colors.Black, BackgroundColor = Colors.White, Margin = new Thickness(1, 1, 1, 1) });
        Client = new Entry { BackgroundColor = Colors.White, TextColor = Colors.Black, Placeholder = "Заказчик", PlaceholderColor = Colors.Gray, HorizontalOptions = LayoutOptions.Fill, Margin = new Thickness(1, 1, 1, 1) };
        clientStack.Children.Add(Client);
        dataProd.Add(clientStack, 0, 0);

        var contactStack = new StackLayout { Orientation = StackOrientation.Vertical, Margin = new Thickness(5, 5, 5, 5) };
        contactStack.Children.Add(new Label { Text = "Контакт: ", TextColor = Colors.Black, BackgroundColor = Colors.White, Margin = new Thickness(1, 1, 1, 1) });
        Contact = new Entry { BackgroundColor = Colors.White, TextColor = Colors.Black, Placeholder = "Контакт", PlaceholderColor = Colors.Gray, HorizontalOptions = LayoutOptions.Fill, Margin = new Thickness(1, 1, 1, 1) };
        contactStack.Children.Add(Contact);
        dataProd.Add(contactStack, 1, 0);

        var dateStack = new StackLayout { Orientation = StackOrientation.Vertical, Margin = new Thickness(5, 5, 5, 5) };
        dateStack.Children.Add(new Label { TextColor = Colors.Black, Text = "Дата заказа: ", BackgroundColor = Colors.White, Margin = new Thickness(1, 1, 1, 1) });
        dateZak = new DatePicker { TextColor = Colors.Black, BackgroundColor = Colors.White, Margin = new Thickness(1, 1, 1, 1), HorizontalOptions = LayoutOptions.Fill };
        dateStack.Children.Add(dateZak);
        dataProd.Add(dateStack, 0, 1);

        Delivery = new Picker { BackgroundColor = Colors.White, TextColor = Colors.Black, Title = "Доставка", HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(5, 5, 5, 5) };
        Delivery.Items.Add("Самовывоз");
        Delivery.Items.Add("Доставка");
        Delivery.Items.Add("Отправка");
        dataProd.Add(Delivery, 1, 1);

        var sumStack = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(5) };
        var totalStack = new StackLayout { Orientation = StackOrientation.Vertical, Margin = new Thickness(2, 2, 2, 2) };
        totalStack.Children.Add(new Label { Text = "Итого: ", TextColor = Colors.Black, BackgroundColor = Colors.White, Margin = new Thickness(1, 1, 1, 1) });
        SumZak = new Entry { BackgroundColor = Colors.White, TextColor = Colors.Black, Placeholder = "Итого:", PlaceholderColor = Colors.Gray, Margin = new Thickness(1, 1, 1, 1) };
        totalStack.Children.Add(SumZak);
        sumStack.Children.Add(totalStack);
        Poschit = new Button { Text = "Посчитать", TextColor = Colors.Black, BackgroundColor = Colors.LightGoldenrodYellow, BorderColor = Colors.Black, Margin = new Thickness(1, 1, 1, 1) };
        Poschit.Clicked += Poschit_Clicked;
        sumStack.Children.Add(Poschit);
        dataProd.Add(sumStack, 0, 2);

        Payment = new Picker { BackgroundColor = Colors.White, TextColor = Colors.Black, Title = "Способ оплаты", HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(2, 2, 2, 2) };
        Payment.Items.Add("Наличные");
        Payment.Items.Add("Безнал");
        dataProd.Add(Payment, 1, 2);

        Commentariy = new Editor { TextColor = Colors.Black, Background = Brush.White, Placeholder = "Комментарий", PlaceholderColor = Colors.Gray };
        Commentariy.SetBinding(Editor.TextProperty, new Binding("UserText", BindingMode.TwoWay));
        Commentariy.TextChanged += Commentariy_TextChanged;
        Commentariy.SetBinding(VisualElement.HeightRequestProperty, new Binding("EditorHeight"));
        Grid.SetColumnSpan(Commentariy, 2);
        dataProd.Add(Commentariy, 0, 3);

        mainStack.Children.Add(dataProd);

        // Категории
        var contButton = new Button { Text = "Контейнерные свечи", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        contButton.Clicked += Button_Clicked;
        mainStack.Children.Add(contButton);
        ContView = new CollectionView { IsVisible = false };
        ContView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("DataItems"));
        mainStack.Children.Add(ContView);

        var carButton = new Button { Text = "Автомобильный парфюм", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        carButton.Clicked += Button_Clicked_5;
        mainStack.Children.Add(carButton);
        CarView = new CollectionView { IsVisible = false };
        CarView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("DataItems"));
        mainStack.Children.Add(CarView);

        var meltsButton = new Button { Text = "Мелтсы", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        meltsButton.Clicked += Button_Clicked_6;
        mainStack.Children.Add(meltsButton);
        MeltsView = new CollectionView { IsVisible = false };
        MeltsView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("DataItems"));
        mainStack.Children.Add(MeltsView);

        var formButton = new Button { Text = "Формовые свечи", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        formButton.Clicked += Button_Clicked_7;
        mainStack.Children.Add(formButton);
        FormView = new CollectionView { IsVisible = false };
        FormView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("DataItems"));
        mainStack.Children.Add(FormView);

        var diffuButton = new Button { Text = "Диффузоры", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        diffuButton.Clicked += Button_Clicked_8;
        mainStack.Children.Add(diffuButton);
        DiffuView = new CollectionView { IsVisible = false };
        DiffuView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("DataItems"));
        mainStack.Children.Add(DiffuView);

        var podZakButton = new Button { Text = "Под заказ", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        podZakButton.Clicked += Button_Clicked_9;
        mainStack.Children.Add(podZakButton);

        // Блок подзаказа
        PodZakBlock = new StackLayout { Orientation = StackOrientation.Vertical, IsVisible = false };

        var podZakGrid = new Grid
        {
            BackgroundColor = Colors.Lavender,
            Padding = new Thickness(5),
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
        };

        CategoriaPicker = new Picker { BackgroundColor = Colors.White, TextColor = Colors.Black, Title = "Категория", HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(2, 2, 2, 2) };
        CategoriaPicker.Items.Add("контейнерные свечи");
        CategoriaPicker.Items.Add("автомобильный парфюм");
        CategoriaPicker.Items.Add("мелтсы");
        CategoriaPicker.Items.Add("формовые свечи");
        CategoriaPicker.Items.Add("диффузоры");
        podZakGrid.Add(CategoriaPicker, 0, 0);

        var countStack = new StackLayout { Orientation = StackOrientation.Vertical };
        countStack.Children.Add(new Label { Text = "Количество: ", TextColor = Colors.Black, Margin = new Thickness(2, 2, 2, 2) });
        PodZakKolv = new Entry { TextColor = Colors.Black, Placeholder = "Введите количество", PlaceholderColor = Colors.DarkGray, Margin = new Thickness(2, 2, 2, 2), BackgroundColor = Colors.White };
        countStack.Children.Add(PodZakKolv);
        podZakGrid.Add(countStack, 1, 0);

        VoskPicker = new Picker { BackgroundColor = Colors.White, TextColor = Colors.Black, Title = "Воск", HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(2, 2, 2, 2) };
        podZakGrid.Add(VoskPicker, 0, 1);

        OtdushkaPicker = new Picker { BackgroundColor = Colors.White, TextColor = Colors.Black, Title = "Отдушка", HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(2, 2, 2, 2) };
        podZakGrid.Add(OtdushkaPicker, 0, 2);

        ConteinerPicker = new Picker { BackgroundColor = Colors.White, TextColor = Colors.Black, Title = "Контейнер", HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(2, 2, 2, 2) };
        podZakGrid.Add(ConteinerPicker, 0, 3);

        FitilPicker = new Picker { BackgroundColor = Colors.White, TextColor = Colors.Black, Title = "Фитиль", HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(2, 2, 2, 2) };
        FitilPicker.Items.Add("Деревянный");
        FitilPicker.Items.Add("Хлопковый");
        podZakGrid.Add(FitilPicker, 1, 1);

        var addButton = new Button { Text = "Добавить в заказ", TextColor = Colors.Black, BackgroundColor = Colors.LightGreen, Margin = new Thickness(2, 2, 2, 2) };
        addButton.Clicked += Button_Clicked_4;
        Grid.SetRowSpan(addButton, 2);
        podZakGrid.Add(addButton, 1, 2);

        PodZakBlock.Children.Add(podZakGrid);

        PodZakazView = new CollectionView();
        PodZakazView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("PodZakItems"));
        PodZakBlock.Children.Add(PodZakazView);

        mainStack.Children.Add(PodZakBlock);

        var createButton = new Button { Text = "Создать заказ", TextColor = Colors.Black, FontAttributes = FontAttributes.Bold, Margin = new Thickness(3, 10, 3, 3), BackgroundColor = Colors.CornflowerBlue };
        createButton.Clicked += Button_Clicked_2;
        mainStack.Children.Add(createButton);

        var cancelButton = new Button { Text = "Отмена", TextColor = Colors.Black, Margin = new Thickness(3), FontAttributes = FontAttributes.Italic, BackgroundColor = Colors.OrangeRed };
        cancelButton.Clicked += Button_Clicked_1;
        mainStack.Children.Add(cancelButton);

        Content = new ScrollView { Content = mainStack };
    }

}
