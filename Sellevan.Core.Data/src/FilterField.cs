/*
 * Pairs a field with the value a filter compares it against.
 */
using System;

namespace Sellevan.Core.Data
{
    [Serializable]
    public class FilterField : DatabaseField
    {
        public object Value { get; set; }
    }
}
