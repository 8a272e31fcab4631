/*
 * Sets up Postgres persistence for the four domain entity types, once per process. It loads type
 * information from the "-NGS-".Load_Type_Info() function into a case-sensitive table keyed on its
 * first three columns and hands it to the shared database converters, then registers a converter
 * and a repository for each entity type.
 */
using NGS;
using NGS.DatabasePersistence;
using NGS.DatabasePersistence.Postgres;
using NGS.DatabasePersistence.Postgres.Converters;
using NGS.Extensibility;


namespace SystemBoot {
	public class Configuration : ISystemAspect {
		static bool IsInitialized = false;
		public Configuration() {
		}

		public void Initialize(IObjectFactory factory) {
			// The flag is static, so any later call returns at once, even with a different
			// factory.
			if (IsInitialized)
			{
				return;
			}

			IsInitialized = true;

			var queryManager = factory.Resolve<IDatabaseQueryManager>();
			var query = queryManager.CreateQuery();
			var infoTable = query.Fill("SELECT * FROM \"-NGS-\".Load_Type_Info()");
			infoTable.CaseSensitive = true;
			infoTable.PrimaryKey = new []{ infoTable.Columns[0], infoTable.Columns[1], infoTable.Columns[2] };
			_DatabaseConfiguration.DatabaseConverters.Initialize(infoTable);
			queryManager.EndQuery(query, false);

			var typeConverterRepo = factory.Resolve<IPostgresConverterRepository>();
			// Each type's converter is registered just before its repository registration.
			typeConverterRepo.RegisterConverter(typeof(Domain.EntityA), new _DatabaseCommon.Factorymy_A.AConverter());
			DatabaseRepositorymy.RegisterA.Register(factory);
			typeConverterRepo.RegisterConverter(typeof(Domain.SimpleEntity), new _DatabaseCommon.Factorymy_C.CConverter());
			DatabaseRepositorymy.RegisterC.Register(factory);
			typeConverterRepo.RegisterConverter(typeof(Domain.DomainEntity), new _DatabaseCommon.Factorymy_D.DConverter());
			DatabaseRepositorymy.RegisterD.Register(factory);
			typeConverterRepo.RegisterConverter(typeof(Domain.LinkedEntity), new _DatabaseCommon.Factorymy_B.BConverter());
			DatabaseRepositorymy.RegisterB.Register(factory);

		}
	}
}
