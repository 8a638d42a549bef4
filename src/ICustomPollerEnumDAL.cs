using System;
using ValteMex.NPM.Common.Models;
using ValteMex.NPM.BusinessLayer.DAL;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// 
    /// </summary>
    public interface ICustomPollerEnumDAL
    {
        /// <summary>
        /// Dependency property for getting and setting the Sql server helper.
        /// </summary>
        ISqlHelper SqlHelper { get;set; }

        /// <summary>
        /// Dependency property for getting and setting the databaseFunctions.
        /// </summary>
        IDatabaseFunctions DatabaseFunctions { get; set; }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        CustomPollerEnums GetCustomPollerEnums();

        /// <summary>
        /// 
        /// </summary>
        /// <param name="customPollerId"></param>
        /// <returns></returns>
        CustomPollerEnums GetCustomPollerEnums(Guid customPollerId);

        /// <summary>
        /// 
        /// </summary>
        /// <param name="poller"></param>
        void InsertCustomPollerEnum(CustomPoller poller);

        /// <summary>
        /// 
        /// </summary>
        /// <param name="poller"></param>
        void UpdateCustomPollerEnum(CustomPoller poller);

        /// <summary>
        /// Returns the enum text mapped to a raw value for the given poller.
        /// </summary>
        string GetCustomPollerEnumValue(Guid customPollerId, string rawValue);
    }
}
