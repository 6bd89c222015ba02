/*
 * Turns lists that mix algorithm names and category names into plain algorithm names, where a
 * category may itself list other categories. ExpandNames resolves categories recursively, while
 * SplitNames and GetUnlistedNames check bare names against the entries stored in the category
 * arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class AlgorithmSet
{
    /// <summary>
    /// Maps a category name to its entries; an entry that is also a key here is a nested category.
    /// </summary>
    private readonly IDictionary<string, string[]> _categories;

    public AlgorithmSet(IDictionary<string, string[]> categories)
    {
        _categories = categories ?? throw new ArgumentNullException(nameof(categories));
    }

    public string[] GetAlgorithms(string category)
    {
        return _categories[category];
    }

    public string[] GetUnresolvedNames(string category)
    {
        // Keeps only the category's direct algorithm entries; nested category names are dropped,
        // not expanded.
        return _categories[category].Where(IsNotCategory).ToArray();
    }

    public string[] ExpandNames(string[] categoryList)
    {
        var result = new List<string>();

        for (var i = 0; i < categoryList.Length; i++)
        {
            var current = categoryList[i];

            if (_categories.ContainsKey(current))
                result.AddRange(ExpandNames(_categories[current]));
            else
                result.Add(current);
        }

        // Duplicates from overlapping categories are removed here; categories must not refer to
        // each other in a cycle, or the recursion never ends.
        return result.Distinct().ToArray();
    }

    /// <summary>
    /// Splits categoryList into known algorithms (with categories expanded) and unknown ones.
    /// </summary>
    public (string[] plain, string[] righter) SplitNames(string[] categoryList)
    {
        var plain = new List<string>();
        var righter = new List<string>();

        foreach (var algorithm in categoryList)
        {
            if (!_categories.ContainsKey(algorithm))
            {
                var isInAnyCategory = _categories.Values.Any(category => category.Contains(algorithm));

                if (isInAnyCategory)
                    plain.Add(algorithm);
                else
                    righter.Add(algorithm);
            }
            else
            {
                plain.AddRange(ExpandNames(_categories[algorithm]));
            }
        }

        return (plain.ToArray(), righter.ToArray());
    }

    public string[] GetUnlistedNames(string[] categoryList)
    {
        return categoryList.Where(IsUnlisted).ToArray();
    }

    private bool IsNotCategory(string algorithm) => !_categories.ContainsKey(algorithm);

    private bool IsUnlisted(string algorithm)
    {
        // A category name counts as listed only when another category contains it as an entry.
        return _categories.Values.All(category => !category.Contains(algorithm));
    }
}
