/*
 * Loads every row of TimeUnits in ID order into a TimeUnits collection, one TimeUnit per row built
 * by CreateTimeUnit.
 */
using System.Data;
using Unity;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.NPM.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// Reads the time units that poller rates are expressed in.
    /// </summary>
    internal class TimeUnitDAL : ITimeUnitDAL
    {
        /// <summary>
        /// Set by Unity on resolve; an instance made with new leaves it null, and CreateTimeUnit
        /// would then throw a NullReferenceException.
        /// </summary>
        [Dependency]
        public IDatabaseFunctions DatabaseFunctions { get; set; }

        public TimeUnits GetTimeUnits()
        {
            const string sql = "SELECT ID, Name, Seconds FROM TimeUnits WITH(NOLOCK) ORDER BY ID";
            return TimeUnits.FillCollection<TimeUnits>(CreateTimeUnit, sql);
        }

        public TimeUnit CreateTimeUnit(IDataReader reader)
        {
            return new TimeUnit
            {
                ID = DatabaseFunctions.GetInt32(reader, "ID"),
                Name = DatabaseFunctions.GetString(reader, "Name"),
                Seconds = DatabaseFunctions.GetInt32(reader, "Seconds")
            };
        }
    }
}
