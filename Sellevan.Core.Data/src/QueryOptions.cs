/*
 * Collects filters, sorts, an extra raw condition and paging values, and turns the filters and
 * sorts into SQL text. WhereClause and Parameterize walk Filters in the same order with the same
 * naming, so the placeholders written into the WHERE text match the keys of the returned
 * dictionary. Any change to how one of them names parameters has to be made in the other too.
 * OrderClause builds the ORDER BY text on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Sellevan.Core.Data
{
    [Serializable]
    public class QueryOptions
    {
        public IList<FilterField> Filters { get; set; } = new List<FilterField>();
        public IList<SortField> Sorts { get; set; } = new List<SortField>();
        public string CustomWhere { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; } = -1;

        public string WhereClause()
        {
            // Joins the filter conditions to CustomWhere; it is cleared below when there are no
            // filters, so the clause never starts with AND.
            var delimiter = " AND ";

            if (!Filters.Any())
            {
                //No filters
                if (string.IsNullOrWhiteSpace(CustomWhere))
                {
                    // An always-true condition keeps a WHERE clause valid when nothing restricts
                    // it.
                    return "1 = 1";
                }

                delimiter = "";
            }

            var clause = new StringBuilder();
            for (var i = 0; i < Filters.Count; i++)
            {
                var filter = Filters[i];
                //Determine if the value is an array, which should use the 'IN' operation, else default to EQUALS operation.
                var arrayValue = filter.Value as object[];
                // Only an object[] takes the IN path; any other value, including other array
                // types, goes to the equality branch. Three values on parameter @id give id IN
                // (@id0,@id1,@id2).
                if (arrayValue != null)
                {
                    clause.Append($"{filter.BuildPropertyString()} IN (");
                    for (var j = 0; j < arrayValue.Length; j++)
                    {
                        clause.Append(string.Format("{0}{1}", filter.Parameter, j));
                        if (j < arrayValue.Length - 1)
                        {
                            clause.Append(",");
                        }
                    }

                    clause.Append(")");
                }
                else
                {
                    clause.Append($"{filter.BuildPropertyString()} = {filter.Parameter}");
                }

                if (i < Filters.Count - 1)
                {
                    clause.Append(" AND ");
                }
            }

            //CustomWhere as an extra
            if (!string.IsNullOrWhiteSpace(CustomWhere))
            {
                // Appended as written after the filter conditions, or on its own when there are no
                // filters.
                clause.Append(delimiter + CustomWhere);
            }

            return clause.ToString();
        }

        public string OrderClause()
        {
            // With no sorts, or only null ones, it falls back to ordering by the first result
            // column, descending.
            if (Sorts.All(s => s == null))
            {
                return "1 DESC";
            }

            var clause = new StringBuilder();
            for (var i = 0; i < Sorts.Count; i++)
            {
                var sort = Sorts[i];
                if (sort != null)
                {
                    clause.Append(string.Format("{0} {1}", sort.BuildPropertyString(), sort.IsAscending ? "ASC" : "DESC"));
                    // A separator follows only when a later sort is non-null, so a null at the end
                    // leaves no trailing ", ".
                    if (Sorts.Skip(i + 1).Any(s => s != null))
                    {
                        clause.Append(", ");
                    }
                }
            }
            
            return clause.ToString();
        }
        public IDictionary<string, object> Parameterize()
        {
            // Keys carry the @ prefix, the same text WhereClause writes.
            var result = new Dictionary<string, object>();
            foreach (var filter in Filters)
            {
                //Determine if the value is an array, which should use the 'IN' operation, else default to EQUALS operation.
                if (filter.Value is object[] arrayValue)
                {
                    //Put @value0, @value1, etc.
                    for (var i = 0; i < arrayValue.Length; i++)
                    {
                        // Add throws if two array filters share a Parameter, because their indexed
                        // keys would collide.
                        result.Add(string.Format("{0}{1}", filter.Parameter, i), arrayValue[i]);
                    }
                }
                else if (!result.ContainsKey(filter.Parameter))
                {
                    // Scalar filters sharing a Parameter keep the first value, and every repeated
                    // placeholder in the WHERE text binds to it.
                    result.Add(filter.Parameter, filter.Value);
                }
            }

            return result;
        }
    }
}
