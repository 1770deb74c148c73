namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>The data types a schema field can take, as the API spells them.</summary>
public static class SchemaFieldDataType
{
    public const string Text = "Text";
    public const string Url = "Url";
    public const string Email = "Email";
    public const string Phone = "Phone";
    public const string Identifier = "Identifier";
    public const string Choice = "Choice";
    public const string Secret = "Secret";
}
