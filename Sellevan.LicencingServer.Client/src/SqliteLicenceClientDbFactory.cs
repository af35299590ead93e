/*
 * Supplies LicencingServerClient with its licence store. Each Create call wraps a new instance
 * from the injected SQLite instance factory in LicenceClientDb, and the client that receives it
 * disposes it.
 */
using Sellevan.Core.Data;
using Sellevan.Licencing.Common.Models;
using System;

namespace Sellevan.LicencingServer.Client
{
    public class SqliteLicenceClientDbFactory : ILicenceClientDbFactory
    {
        private readonly ISqliteInstanceFactory _factory;

        public SqliteLicenceClientDbFactory(ISqliteInstanceFactory factory) => _factory = factory ?? throw new ArgumentNullException(nameof(factory));

        #region Implementation of ILicenceClientDbFactory

        public ILicenceClientDb Create() => new LicenceClientDb(_factory.CreateInstance());

        #endregion


    }
}
