/*
 * Wraps the static Limitation.LimitSQL behind ILimitation so it can be injected. The SQL and
 * limitation IDs pass through unchanged, and the rewritten SQL is returned.
 */
#region
using System.Collections.Generic;

using ValteMex.Orion.Core.Common;

#endregion

namespace ValteMex.NPM.BusinessLayer
{
    public class LimitationStub : ILimitation
    {
        #region ILimitation Members
        public string LimitSQL(string sql, List<int> limitationIDs)
        {
            return Limitation.LimitSQL(sql, limitationIDs);
        }
        #endregion
    }
}
