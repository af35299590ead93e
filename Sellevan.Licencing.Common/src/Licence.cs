/*
 * Stored licence record tying an optional key and hash to a SKU and domain.
 */
using System;

namespace Sellevan.Licencing.Common;

public class Licence
{
    public long Id { get; set; }

    public string? LicenceKey { get; set; }
    public string Sku { get; set; } = null!;
    public string Domain { get; set; } = null!;
    public string? Hash { get; set; }
    /// <summary>
    /// CreatedAt takes local time when the object is built; UpdatedAt keeps DateTime's default
    /// until it is assigned.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; }
}
