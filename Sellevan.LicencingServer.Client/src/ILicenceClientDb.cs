/*
 * Declares the storage contract for Licence rows and the factory that opens it. It also declares
 * the action names that the client sends to the licence server.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sellevan.Core.Data;
using Sellevan.Licencing.Common;

namespace Sellevan.LicencingServer.Client
{
    public interface ILicenceClientDb : IDisposable
    {
        IEnumerable<Licence> Query(QueryOptions queryOptions);
        Task AddAsync(Licence licence);
        Task UpdateAsync(Licence licence);
        Task DeleteAsync(Licence licence);
    }
    public interface ILicenceClientDbFactory
    {
        ILicenceClientDb Create();
    }

    /// <summary>
    /// Values for the woo_sl_action request parameter. ACTIVATE and STATUS_CHECK are sent by the
    /// checks, and DEACTIVATE is sent when the key changes.
    /// </summary>
    public static class LicensingActions
    {
        public const string DEACTIVATE = "deactivate";
        public const string ACTIVATE = "activate";
        public const string STATUS_CHECK = "status-check";
    }
}
