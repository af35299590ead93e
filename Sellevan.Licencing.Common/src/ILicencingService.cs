/*
 * Async service contract over driver records: add or update, remove by id, list all, report
 * licensed events, and look up an existing licence that may be null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sellevan.Licencing.Common.Models;

namespace Sellevan.Licencing.Common;

public interface ILicencingService
{
    Task<DriverViewModel> AddUpdateAsync(DriverViewModel model);
    Task RemoveAsync(string id);
    Task<IEnumerable<DriverViewModel>> GetAllAsync();
    Task Licenced(LicencedViewModel model);
    Task<string?> GetExistingLicenceAsync(string id);
}
