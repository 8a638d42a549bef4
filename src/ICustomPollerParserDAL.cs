using ValteMex.NPM.Common.Models;
using ValteMex.NPM.BusinessLayer.DAL;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// 
    /// </summary>
    public interface ICustomPollerParserDAL
    {
        /// <summary>
        /// 
        /// </summary>
        IDatabaseFunctions DatabaseFunctions { get; set; }

        /// <summary>
        /// Dependency property for getting and setting the Sql server helper.
        /// </summary>
        ISqlHelper SqlHelper { get; set; }

        /// <summary>
        /// Gets the custom poller parser with the specified ID.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        CustomPollerParser GetCustomPollerParser(int id);

        /// <summary>
        /// Returns the custom poller parser ID, using the parser name specified.
        /// </summary>
        /// <param name="parserName"></param>
        /// <returns></returns>
        string GetCustomPollerParserId(string parserName);

        /// <summary>
        /// Returns the custom poller parser name, using the parser ID specified.
        ///  </summary>
        /// <param name="customPollerParserID"></param>
        /// <returns></returns>
        string GetCustomPollerParserName(string customPollerParserID);

        /// <summary>
        /// Gets all available custom poller parsers.
        /// </summary>        
        /// <returns></returns>
        CustomPollerParsers GetCustomPollerParsers();
    }
}
