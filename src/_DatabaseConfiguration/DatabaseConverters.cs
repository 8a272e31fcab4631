/*
 * Runs column metadata setup for the four converters from one shared table.
 */
using System.Data;
using _DatabaseCommon.Factorymy_A;
using _DatabaseCommon.Factorymy_B;

namespace _DatabaseConfiguration
{
    internal class DatabaseConverters
    {
        public DatabaseConverters()
        {
        }
        
        /// <summary>
        /// Has to run before any converter parses or builds tuples. The first
        /// ConfigurationException stops the converters later in the order.
        /// </summary>
        internal static void Initialize(DataTable columnsInfo)
        {
            AConverter.InitializeProperties(columnsInfo);
            _DatabaseCommon.Factorymy_C.CConverter.InitializeProperties(columnsInfo);
            _DatabaseCommon.Factorymy_D.DConverter.InitializeProperties(columnsInfo);
            BConverter.InitializeProperties(columnsInfo);
        }
    }
}
