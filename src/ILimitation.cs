/*
 * Declares rewriting a SQL string to apply a list of limitation ids.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ValteMex.NPM.BusinessLayer
{
    public interface ILimitation
    {
        string LimitSQL(string sql, List<int> limitationIDs);
    }
}
