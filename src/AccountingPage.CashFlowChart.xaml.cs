/*
 * Draws a daily bar chart of incoming and outgoing money for the accounting page, and declares a
 * fixed list of four report choices, each a key and a label. The nested drawable keeps the points
 * passed to SetData and reads them on each Draw. Until SetData is called, the empty list makes
 * Draw show a placeholder message.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using BrireLor.Models;
using BrireLor.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrireLor;

public partial class AccountingPage : ContentPage
{
    private static readonly IReadOnlyList<AccountingChoiceModel> ReportTypes = new List<AccountingChoiceModel>
    {
        new("profit-loss", "Доходы, расходы и прибыль"),
        new("cash-flow", "Движение денег"),
        new("settlements", "Взаиморасчёты"),
        new("sources", "Результат по направлениям")
    };

    private sealed class CashFlowDrawable : IDrawable
    {
        private IReadOnlyList<AccountingDailyPointModel> _points = Array.Empty<AccountingDailyPointModel>();

        public void SetData(IReadOnlyList<AccountingDailyPointModel> points)
        {
            _points = points;
        }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            canvas.Antialias = true;
            // The plot leaves 32 units on the left, 10 on the right, 8 on top and 26 below for the
            // date labels. Math.Max(1, ...) keeps the plot size positive on very small canvases.
            var plot = new RectF(dirtyRect.Left + 32, dirtyRect.Top + 8, Math.Max(1, dirtyRect.Width - 42), Math.Max(1, dirtyRect.Height - 34));
            canvas.StrokeColor = Color.FromArgb("#DDD4C8");
            canvas.StrokeSize = 1;
            canvas.DrawLine(plot.Left, plot.Bottom, plot.Right, plot.Bottom);
            if (_points.Count == 0)
            {
                canvas.FontColor = Color.FromArgb("#796E68");
                canvas.FontSize = 13;
                canvas.DrawString("Пока нет движения за выбранный период", dirtyRect, HorizontalAlignment.Center, VerticalAlignment.Center);
                return;
            }

            // Both series share one scale. The floor of 1 avoids dividing by zero when every value
            // is zero. For example, with a peak of 500, a value of 250 fills half the plot height.
            var maxValue = Math.Max(1m, _points.Max(x => Math.Max(x.Incoming, x.Outgoing)));
            var itemWidth = plot.Width / Math.Max(1, _points.Count);
            // Each bar is 28% of its slot, clamped to between 2 and 10. For example, 30 points on
            // a 300-wide plot give 10-wide slots and 2.8-wide bars.
            var barWidth = Math.Max(2, Math.Min(10, itemWidth * 0.28f));
            for (var i = 0; i < _points.Count; i++)
            {
                var point = _points[i];
                var x = plot.Left + itemWidth * i + itemWidth / 2;
                var incomingHeight = (float)(point.Incoming / maxValue) * plot.Height;
                var outgoingHeight = (float)(point.Outgoing / maxValue) * plot.Height;
                canvas.FillColor = Color.FromArgb("#8FD3AA");
                // The incoming bar sits left of the slot centre and the outgoing bar sits right of
                // it, with a 1-unit gap on each side.
                canvas.FillRoundedRectangle(x - barWidth - 1, plot.Bottom - incomingHeight, barWidth, incomingHeight, 2);
                canvas.FillColor = Color.FromArgb("#F39A8E");
                canvas.FillRoundedRectangle(x + 1, plot.Bottom - outgoingHeight, barWidth, outgoingHeight, 2);
                // With more than 12 points, only every (Count/6)th date is labelled. For example,
                // 30 points are labelled every 5th, giving 6 labels.
                if (_points.Count <= 12 || i % Math.Max(1, _points.Count / 6) == 0)
                {
                    canvas.FontColor = Color.FromArgb("#796E68");
                    canvas.FontSize = 9;
                    canvas.DrawString(point.Date.ToString("dd.MM"), x - 22, plot.Bottom + 4, 44, 15, HorizontalAlignment.Center, VerticalAlignment.Top);
                }
            }
        }
    }
}
