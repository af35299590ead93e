/*
 * Pairs a field with its sort direction for ORDER BY text.
 */
using System;

namespace Sellevan.Core.Data
{
    [Serializable]
    public class SortField : DatabaseField
    {
        public bool IsAscending { get; set; }
    }
}
