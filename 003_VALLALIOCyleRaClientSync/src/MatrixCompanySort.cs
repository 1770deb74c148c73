namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>Source is the display order with the user's personal company order applied.</summary>
public enum MatrixCompanySort
{
    Source,
    NameAscending,
    NameDescending
}
