/*
 * Works out which companies, banks and field definitions of a banking matrix stay visible for a
 * query's company and bank filters and its free-text search, and returns the full sorted company
 * order. Build first narrows the metadata and the supplied cell values to the chosen company and
 * bank. It then matches the trimmed search against company and bank names, field keys and display
 * names, and cell values. If the literal text matches nothing in scope, the search is retried as
 * if typed on the other keyboard layout, English or Russian. A hit on one axis widens the other: a
 * bank hit keeps every company, and a company or field hit keeps every bank.
 */
using System.Globalization;
using System.Text;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync;

public static class MatrixMetadataView
{
    /// <summary>
    /// The two layouts are aligned by position, 33 characters each, and TranslateKeyboard maps a
    /// character to the one at the same index in the other string, so both strings must keep equal
    /// length and order.
    /// </summary>
    private const string EnglishKeyboard = "`qwertyuiop[]asdfghjkl;'zxcvbnm,.";
    private const string RussianKeyboard = "ёйцукенгшщзхъфывапролджэячсмитьбю";
    /// <summary>
    /// Invariant-culture comparison keeps matching independent of the machine's current culture.
    /// </summary>
    private static readonly CompareInfo SearchCompareInfo = CultureInfo.InvariantCulture.CompareInfo;

    public static MatrixViewResult Build(
        BankingMatrixMetadataResponse metadata,
        MatrixViewQuery query)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(query);

        // A null search becomes empty, and an empty search disables every search condition below,
        // so all filtered candidates stay visible.
        var search = query.SearchText?.Trim() ?? string.Empty;
        var companies = metadata.Companies
            .Where(item => !query.CompanyId.HasValue || item.Id == query.CompanyId.Value)
            .ToArray();
        var banks = metadata.Banks
            .Where(item => !query.BankId.HasValue || item.Id == query.BankId.Value)
            .ToArray();
        var candidateCompanyIds = companies.Select(item => item.Id).ToHashSet();
        var fields = metadata.FieldDefinitions
            .Where(item => candidateCompanyIds.Contains(item.CompanyId))
            .ToArray();
        var candidateBankIds = banks.Select(item => item.Id).ToHashSet();
        var candidateFieldIds = fields.Select(item => item.Id).ToHashSet();
        // A value survives only if its company, bank and field all passed the filters, and a null
        // Values list counts as empty.
        var values = (query.Values ?? [])
            .Where(item =>
                candidateCompanyIds.Contains(item.CompanyId) &&
                candidateBankIds.Contains(item.BankId) &&
                candidateFieldIds.Contains(item.FieldId))
            .ToArray();

        // Variants are resolved against the filtered sets, so the keyboard fallback runs only when
        // nothing in the current scope matches literally.
        var searchVariants = ResolveSearchVariants(search, companies, banks, fields, values);
        var companyHits = search.Length == 0
            ? []
            : companies.Where(item => Matches(item.Name, searchVariants)).Select(item => item.Id).ToHashSet();
        var bankHits = search.Length == 0
            ? []
            : banks.Where(item => Matches(item.Name, searchVariants)).Select(item => item.Id).ToHashSet();
        var fieldHits = search.Length == 0
            ? []
            : fields.Where(item =>
                    Matches(item.Key, searchVariants) ||
                    Matches(item.DisplayNameRu, searchVariants) ||
                    Matches(item.DisplayNameEn, searchVariants))
                .Select(item => item.Id)
                .ToHashSet();
        // These are the companies that own a matched field, so a field hit makes its company
        // visible even when the company name does not match.
        var fieldCompanyHits = fields
            .Where(item => fieldHits.Contains(item.Id))
            .Select(item => item.CompanyId)
            .ToHashSet();
        var valueHits = search.Length == 0
            ? Array.Empty<MatrixSearchValue>()
            : values.Where(item => Matches(item.Value, searchVariants)).ToArray();
        var valueCompanyHits = valueHits.Select(item => item.CompanyId).ToHashSet();
        var valueBankHits = valueHits.Select(item => item.BankId).ToHashSet();
        var valueFieldHits = valueHits.Select(item => item.FieldId).ToHashSet();
        // Suppose only bank "X" matches: every company stays visible through hasBankHit, and only
        // X stays among the banks because hasStructuralHit is false.
        var hasBankHit = bankHits.Count > 0;
        var hasStructuralHit = companyHits.Count > 0 || fieldHits.Count > 0;

        var visibleCompanyIds = companies
            .Where(item =>
                search.Length == 0 ||
                hasBankHit ||
                companyHits.Contains(item.Id) ||
                fieldCompanyHits.Contains(item.Id) ||
                valueCompanyHits.Contains(item.Id))
            .Select(item => item.Id)
            .ToArray();
        var visibleCompanySet = visibleCompanyIds.ToHashSet();
        var visibleBankIds = banks
            .Where(item =>
                search.Length == 0 ||
                hasStructuralHit ||
                bankHits.Contains(item.Id) ||
                valueBankHits.Contains(item.Id))
            .Select(item => item.Id)
            .ToArray();
        // A field needs its company to be visible and also a reason to show. When only a company
        // matched, all of that company's fields show.
        var visibleFieldIds = fields
            .Where(item =>
                visibleCompanySet.Contains(item.CompanyId) &&
                (search.Length == 0 ||
                 hasBankHit ||
                 companyHits.Contains(item.CompanyId) ||
                 fieldHits.Contains(item.Id) ||
                 valueFieldHits.Contains(item.Id)))
            .Select(item => item.Id)
            .ToArray();

        // Sorting uses metadata.Companies rather than the filtered list, so allCompanyIds ignores
        // the CompanyId filter. Id is the last tiebreak in each branch, which makes the order
        // deterministic.
        var orderedCompanies = query.CompanySort switch
        {
            MatrixCompanySort.NameAscending => metadata.Companies
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Id),
            MatrixCompanySort.NameDescending => metadata.Companies
                .OrderByDescending(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Id),
            _ => metadata.Companies
                .OrderBy(item => item.DisplayOrder)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Id)
        };
        var allCompanyIds = orderedCompanies.Select(item => item.Id).ToArray();
        var visibleOrderSet = visibleCompanyIds.ToHashSet();
        // This puts the visible ids in the same order as allCompanyIds.
        visibleCompanyIds = allCompanyIds.Where(visibleOrderSet.Contains).ToArray();

        return new(
            allCompanyIds,
            visibleCompanyIds,
            visibleBankIds,
            visibleFieldIds);
    }

    /// <summary>
    /// The value is NFKC-normalized here, while callers pass searches that are already normalized.
    /// An empty search string matches any value because IndexOf returns 0 for it.
    /// </summary>
    private static bool Matches(string value, IReadOnlyList<string> searches)
    {
        var normalizedValue = value.Normalize(NormalizationForm.FormKC);
        return searches.Any(search =>
            SearchCompareInfo.IndexOf(
                normalizedValue,
                search,
                CompareOptions.IgnoreCase) >= 0);
    }

    private static IReadOnlyList<string> ResolveSearchVariants(
        string search,
        IReadOnlyList<CompanyDto> companies,
        IReadOnlyList<BankDto> banks,
        IReadOnlyList<FieldDefinitionDto> fields,
        IReadOnlyList<MatrixSearchValue> values)
    {
        if (search.Length == 0)
        {
            return [string.Empty];
        }

        // The literal text is tried alone first, so that retyped variants cannot add unrelated
        // hits when the literal text already finds something.
        var primary = new[] { search.Normalize(NormalizationForm.FormKC) };
        var hasPrimaryMatch =
            companies.Any(item => Matches(item.Name, primary)) ||
            banks.Any(item => Matches(item.Name, primary)) ||
            fields.Any(item =>
                Matches(item.Key, primary) ||
                Matches(item.DisplayNameRu, primary) ||
                Matches(item.DisplayNameEn, primary)) ||
            values.Any(item => Matches(item.Value, primary));

        return hasPrimaryMatch
            ? primary
            : GetSearchVariants(search);
    }

    private static IReadOnlyList<string> GetSearchVariants(string search)
    {
        if (search.Length == 0)
        {
            return [string.Empty];
        }

        // The variants are the original, English-to-Russian and Russian-to-English text. Text
        // without layout letters, such as "123", gives three equal strings that Distinct collapses
        // to one.
        return new[]
        {
            search,
            TranslateKeyboard(search, EnglishKeyboard, RussianKeyboard),
            TranslateKeyboard(search, RussianKeyboard, EnglishKeyboard)
        }
        .Where(value => value.Length > 0)
        .Select(value => value.Normalize(NormalizationForm.FormKC))
        .Distinct(StringComparer.InvariantCultureIgnoreCase)
        .ToArray();
    }

    /// <summary>
    /// Characters not found in source are left unchanged. Case is kept by looking up the lowercase
    /// form and uppercasing the result, so 'Q' gives lowercase 'q' at index 1, which maps to 'й'
    /// and then to 'Й'.
    /// </summary>
    private static string TranslateKeyboard(string value, string source, string target)
    {
        var chars = value.ToCharArray();
        for (var index = 0; index < chars.Length; index++)
        {
            var upper = char.IsUpper(chars[index]);
            var sourceIndex = source.IndexOf(char.ToLowerInvariant(chars[index]));
            if (sourceIndex >= 0)
            {
                chars[index] = upper
                    ? char.ToUpperInvariant(target[sourceIndex])
                    : target[sourceIndex];
            }
        }

        return new string(chars);
    }
}
