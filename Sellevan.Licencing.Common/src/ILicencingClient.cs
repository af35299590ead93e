/*
 * Async contract to add and delete drivers, fetch a product's existing licence (possibly null),
 * and report licensed events.
 */
using System.Threading.Tasks;
using Sellevan.Licencing.Common.Models;

namespace Sellevan.Licencing.Common;

public interface ILicencingClient
{
    Task<DriverViewModel> AddAsync(DriverViewModel model);
    Task DeleteAsync(string driverId);
    Task<string?> GetExistingLicenceAsync(string productId);
    Task Licenced(LicencedViewModel model);
}
