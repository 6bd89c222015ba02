/*
 * Maps macro names to lists that may hold algorithm names, other macro names or both. ExpandNames
 * flattens macros recursively. ResolveNames and GetUnknownNames use it and the raw lists to sort
 * configured names into known algorithms and names that appear in no list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class AlgorithmCatalog
{
    private readonly IDictionary<string, string[]> _categories;


    public AlgorithmCatalog(IDictionary<string, string[]> categories)
    {
        if (categories == null)
            throw new ArgumentNullException(nameof(categories));

        _categories = categories;
    }

    public string[] GetSuite(string macro)
    {
        string[] list = _categories[macro];
        return list;
    }

    public string[] GetUnresolvedNames(string macro)
    {
        return _categories[macro].Where((x) => !_categories.ContainsKey(x)).ToArray();
    }

    public string[] ExpandNames(string[] configListItems)
    {
        var finalList = new List<string>();
        foreach (var config in configListItems)
        {
            if (!_categories.ContainsKey(config))
            {
                finalList.Add(config);
                continue;
            }
            // Recursion replaces nested macros with their algorithms. For example, with {A:[x,y],
            // B:[A,z]}, the input [B,x] builds x,y,z,x, and Distinct leaves x,y,z.
            finalList.AddRange(ExpandNames(_categories[config]));
        }
        return finalList.Distinct().ToArray();
    }

    public (string[] configListItems, string[] macros) ResolveNames(string[] configListItems)
    {
        var finalList = new List<string>();
        var macros = new List<string>();
        foreach (var str in configListItems)
        {
            if (_categories.ContainsKey(str))
            {
                finalList.AddRange(ExpandNames(_categories[str]));
                continue;
            }

            // A name that is not a macro counts as known only if some list holds it; otherwise it
            // goes to the second array. Expanded output here is not de-duplicated.
            if (_categories.Values.Any(x => x.Contains(str)))
                finalList.Add(str);
            else
                macros.Add(str);
        }

        return (finalList.ToArray(), macros.ToArray());
    }

    /// <summary>
    /// Returns the names held by no list. That includes a top-level macro such as __ALL, which no
    /// list contains.
    /// </summary>
    public string[] GetUnknownNames(string[] configListItems) => configListItems.Where(HasInternalAlgorithmsOnly).ToArray();


    private bool HasInternalAlgorithmsOnly(string algorithm) => _categories.Values.All(x => !x.Contains(algorithm));
}
