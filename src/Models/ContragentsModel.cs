/*
 * Flat form body holding one counterparty's identity, address, contacts, contract terms, signatory
 * and bank details. Every field except the two bool flags is nullable text, so the model itself
 * enforces no required values.
 */
namespace BrireLor.Models;

/// <summary>
/// Counterparty and contract form for administrirovanie/newsklad. The lower-case names are the
/// JSON names the server reads.
/// </summary>
public class ContragentsModel
{
    public string? type { get; set; }
    public string? name { get; set; }
    public string? inn { get; set; }
    public string? ogrn { get; set; }
    public string? kpp { get; set; }
    public bool isnpd { get; set; }
    public bool is_transport_company { get; set; }
    public string? postalcode { get; set; }
    public string? region { get; set; }
    public string? city { get; set; }
    public string? street { get; set; }
    public string? building { get; set; }
    public string? office { get; set; }
    public string? postaladdress { get; set; }
    public string? phone { get; set; }
    public string? email { get; set; }
    public string? contracttype { get; set; }
    public string? contractcity { get; set; }
    public string? contract { get; set; }
    /// <summary>
    /// The contract date is kept as text, so this model parses and checks no date format.
    /// </summary>
    public string? contractdate { get; set; }
    public string? signatory { get; set; }
    public string? signatoryposition { get; set; }
    public string? docum { get; set; }
    public string? bankname { get; set; }
    public string? bankaccount { get; set; }
    public string? bik { get; set; }
    public string? correspondentaccount { get; set; }
    public string? comment { get; set; }
}
