/*
 * Declares listing all time units and building one time unit from a data reader row, with database
 * functions available as a property.
 */
using System.Data;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.NPM.Common.Models;
using ValteMex.Orion.Common;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// Interface contract for implementors of the ITimeUnitDAL interface.
    /// </summary>
    public interface ITimeUnitDAL
    {


        #region Properties

        IDatabaseFunctions DatabaseFunctions { get; set; }

        #endregion

        #region Methods

        TimeUnits GetTimeUnits();
        TimeUnit CreateTimeUnit(IDataReader reader);

        #endregion
    }
}
