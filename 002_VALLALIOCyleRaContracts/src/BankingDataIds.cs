/*
 * Holds fixed Guid identifiers, parsed once when the class is first initialized, so other code can
 * refer to the same values by name.
 */
namespace VALLALIO.CyleRa.Contracts;
/// <summary>
/// These are static readonly fields rather than const because a Guid cannot be a compile-time
/// constant; a malformed literal would make Guid.Parse throw during type initialization.
/// </summary>
public static class BankingDataIds
{
    public static readonly Guid DorneraTrading = Guid.Parse("40ef6301-5a8f-450f-a7ad-a585745867b7");
    public static readonly Guid BankOfBaroda = Guid.Parse("d0415dc8-770e-4327-9af2-dddb946986c5");
    public static readonly Guid DorneraTradingBankOfBaroda = Guid.Parse("8a8f265c-7877-463e-af22-fd7a87477e13");
    public static readonly Guid LinkField = Guid.Parse("05d6aadf-e765-4966-98c8-830237cafecb");
    public static readonly Guid BrowserField = Guid.Parse("62352688-619b-487f-9198-9bead7af8083");
    public static readonly Guid CompanyIdField = Guid.Parse("1359dc12-3656-4eb6-a01e-b5d7575cb383");
    public static readonly Guid LoginField = Guid.Parse("315a003a-7bf9-4664-b007-8c5903fd263d");
    public static readonly Guid PasswordField = Guid.Parse("dbbf02bb-9b08-44eb-adf6-c517ea77c768");
    public static readonly Guid TransactionalPasswordField = Guid.Parse("8f2f143f-06bc-45bc-b1ff-3711e887acd4");
}
