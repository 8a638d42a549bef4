/*
 * Evaluates the formulas of statistic custom pollers against the results of other pollers
 * collected on this instance, and writes the computed values through the status DAL. Callers add
 * results with AddResults, set Node and call GetDataFromAssignmentID so that macros resolve
 * against a node or an interface, and then call ProcessFormulas. If every poller a formula
 * references is scalar, the formula is evaluated once through SingularPollerParamResolver. If any
 * referenced poller is a subtree (table), the formula is evaluated once per row of the largest
 * table, using values staged in tableBasedParameters and read by TableBasedPollerParamResolver.
 * Parameter names starting with "${" are macros and are resolved through MacroParser rather than
 * looked up as pollers.
 */
using System;
using Unity;
using System.Collections.Generic;
using System.Linq;
using ValteMex.NPM.Common;
using ValteMex.NPM.Common.Models;
using ValteMex.Orion.Core.Common.Models;
using ValteMex.Orion.MacroProcessor;
using ValteMex.Logging;

namespace ValteMex.NPM.BusinessLayer
{
    internal class FormulaProcessor : IFormulaProcessor
    {

        /// <summary>
        /// Poller results keyed by poller UniqueName, compared case-insensitively under the current
        /// culture. Both formula inputs and formula pollers live here, so one formula can read
        /// another poller's results.
        /// </summary>
        private Dictionary<String, PollerResults> parameters = new Dictionary<string, PollerResults>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Per-row scratch values for table evaluation, cleared before each row. A null entry marks
        /// a row that is missing from that parameter's table.
        /// </summary>
        private Dictionary<String, float?> tableBasedParameters = new Dictionary<string, float?>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Receives the warning logged when processing one poller fails.
        /// </summary>
        private readonly Log log = new Log();

        private ICustomPollerStatusDAL customPollerStatusDAL;
        /// <summary>
        ///
        /// </summary>
        [Dependency]
        public ICustomPollerStatusDAL CustomPollerStatusDAL
        {
            get { return customPollerStatusDAL; }
            set { customPollerStatusDAL = value; }
        }

        private ICustomPollerLabelDAL customPollerLabelDAL;
        /// <summary>
        ///
        /// </summary>
        [Dependency]
        public ICustomPollerLabelDAL CustomPollerLabelDAL
        {
            get { return customPollerLabelDAL; }
            set { customPollerLabelDAL = value; }
        }

        private ICustomPollerAssignmentDAL customPollerAssignmentDAL;
        /// <summary>
        ///
        /// </summary>
        [Dependency]
        public ICustomPollerAssignmentDAL CustomPollerAssignmentDAL
        {
            get { return customPollerAssignmentDAL; }
            set { customPollerAssignmentDAL = value; }
        }

        private IInterfaceDAL interfaceDAL;
        /// <summary>
        ///
        /// </summary>
        [Dependency]
        public IInterfaceDAL InterfaceDAL
        {
            get { return interfaceDAL; }
            set { interfaceDAL = value; }
        }

        /// <summary>
        /// Context for macro resolution; only set through the Node property, never by
        /// GetDataFromAssignmentID.
        /// </summary>
        private Node node;

        /// <summary>
        /// Loaded by GetDataFromAssignmentID when the assignment has a non-zero InterfaceID;
        /// otherwise it keeps its previous value.
        /// </summary>
        private ValteMex.Orion.Core.Common.Models.Interface iInterface;

        /// <summary>
        /// Stays false until GetDataFromAssignmentID runs, so until then error messages and
        /// singular macro resolution take the interface path.
        /// </summary>
        private bool isNodePoller;

        /// <summary>
        ///
        /// </summary>
        public Node Node
        {
            get { return node; }
            set { node = value; }
        }

        /// <summary>
        /// Adds the result of a given poller to the instance's set
        /// of parameters, to later on be used in formula parsing
        /// </summary>
        /// <param name="results"></param>
        public void AddResults(PollerResults results)
        {
            // A second result for the same UniqueName replaces the first, so only the latest
            // results take part in formulas.
            parameters[results.Poller.UniqueName] = results;
        }

        /// <summary>
        /// Parses the poller formulas, based on the results specified
        /// </summary>
        public void ProcessFormulas()
        {
            // The loop only reads from the dictionary and changes the Statistic lists and Poller
            // objects it holds, so the key enumeration stays valid.
            foreach (string key in parameters.Keys)
            {
                PollerResults results = parameters[key];
                // Only statistic pollers have formulas; results of every other type serve only as
                // inputs.
                if (results.Poller.PollerType == CustomPollerType.Statistic)
                {
                    try
                    {
                        CalculationEngine calculationEngine = new CalculationEngine();
                        IList<string> calculationParameters = calculationEngine.ExtractParamaterNames(results.Poller.Formula);
                        // A single getsubtree parameter is enough to switch the whole formula to
                        // per-row evaluation.
                        bool isSingleResult = true;
                        bool isSimpleOIDParameterMissing = false; // missing parameter that is only scalar OID

                        foreach (string parameter in calculationParameters)
                        {
                            try
                            {
                                // Indexing an absent poller name throws KeyNotFoundException,
                                // which is handled below as a missing parameter.
                                if (!parameter.StartsWith("${"))
                                    if (parameters[parameter].Poller.SNMPGetType.ToLowerInvariant() == "getsubtree")
                                        isSingleResult = false;
                            }
                            catch (KeyNotFoundException)
                            {
                                // The error text is stored as the poller's value; because it is
                                // not numeric, SetStatisticsValue keeps it as text only.
                                var errorMsg = isNodePoller ? 
                                    string.Format(ValteMex.NPM.Strings.Resources.NPMLIBCODE_VB0_5, key) : 
                                    string.Format(ValteMex.NPM.Strings.Resources.NPMLIBCODE_VB0_6, key);

                                SetStatisticsValue(results.CustomPollerAssignmentId, errorMsg, results.Statistic);
                                RecordPollerResults(results);

                                // The loop still checks the remaining parameters, so each missing
                                // one adds a further error statistic and a further record call.
                                isSimpleOIDParameterMissing = true;
                            }
                        }

                        if (isSimpleOIDParameterMissing)
                            continue; // Go to the next poller

                        if (isSingleResult)
                        {
                            // The evaluated string is stored with an empty row ID and recorded
                            // through RecordPollerResults.
                            SetStatisticsValue(results.CustomPollerAssignmentId, calculationEngine.Evaluate(results.Poller.Formula, new ParameterResolverDelegate(SingularPollerParamResolver)), results.Statistic);

                            RecordPollerResults(results);
                        }
                        else
                        {
                            // Maps parameter name to (row ID to value text) for
                            // ParseColumnFunctions. Enum pollers contribute Total and others
                            // RawStatus, and only the first value seen for a row is kept.
                            Dictionary<String, Dictionary<String, String>> rowIDToValues = new Dictionary<String, Dictionary<String, String>>(StringComparer.InvariantCultureIgnoreCase);
                            String firstParamWithMostRows = null;
                            Int32 maxRows = 0;

                            // Marking the formula poller as a subtree makes RecordPollerResults
                            // write it as a table, and clearing removes any earlier statistics so
                            // only the rows computed below are stored.
                            results.Poller.SNMPGetType = "GetSubTree";
                            results.Statistic.Clear();

                            foreach (string parameter in calculationParameters)
                            {
                                if (!parameter.StartsWith("${"))
                                {
                                    PollerResults parameterResults = parameters[parameter];

                                    // The comparison is strict, so on a tie the parameter that
                                    // appears first in the formula wins. Example: A with 3 rows, B
                                    // with 5 and C with 5 picks B.
                                    if (parameterResults.Poller.SNMPGetType.ToLowerInvariant() == "getsubtree" && (parameterResults.Statistic.Count) > maxRows)
                                    {
                                        maxRows = parameterResults.Statistic.Count;
                                        firstParamWithMostRows = parameter;
                                    }

                                    if (parameters.ContainsKey(parameter))
                                        if (parameters[parameter].Poller.SNMPGetType.ToLowerInvariant() == "getsubtree")
                                            foreach (var stat in parameters[parameter].Statistic)
                                            {
                                                if (parameters[parameter].Poller.PollerType == CustomPollerType.Enum)
                                                {
                                                    if (!rowIDToValues.ContainsKey(parameter))
                                                    {
                                                        rowIDToValues.Add(parameter, new Dictionary<string, string>());
                                                    }

                                                    if (!rowIDToValues[parameter].ContainsKey(stat.RowID.ToString()))
                                                    {
                                                        rowIDToValues[parameter].Add(stat.RowID.ToString(), stat.Total.ToString());
                                                    }
                                                }
                                                else
                                                {
                                                    if (!rowIDToValues.ContainsKey(parameter))
                                                    {
                                                        rowIDToValues.Add(parameter, new Dictionary<string, string>());
                                                    }

                                                    if (!rowIDToValues[parameter].ContainsKey(stat.RowID.ToString()))
                                                    {
                                                        rowIDToValues[parameter].Add(stat.RowID.ToString(), stat.RawStatus.ToString());
                                                    }
                                                }
                                            }
                                }
                            }

                            // Rows are driven by the largest table only; a row ID that exists only
                            // in a smaller table is never evaluated.
                            foreach (var stat in parameters[firstParamWithMostRows].Statistic)
                            {
                                // Cleared so values staged for the previous row cannot leak into
                                // this one.
                                tableBasedParameters.Clear();
                                foreach (string parameter in calculationParameters)
                                {
                                    if (!parameter.StartsWith("${"))
                                    {
                                            if (parameters[parameter].Poller.SNMPGetType.ToLowerInvariant() == "getsubtree")
                                            {
                                                // Matched by trimmed row ID; when the row is absent
                                                // the parameter is staged as null, and the resolver
                                                // throws for it.
                                                var statistic = FindStatisticsByRowID(stat.RowID, parameters[parameter].Statistic);
                                                if (statistic != null)
                                                {
                                                    tableBasedParameters[parameter] = statistic.RawStatus;
                                                }
                                                else
                                                {
                                                    tableBasedParameters[parameter] = null;
                                                }
                                            }
                                            else
                                            {
                                                // If its a a get and not a get subtree, then we just take the first result by default.
                                                tableBasedParameters[parameter] = parameters[parameter].Statistic[0].RawStatus;
                                            }
                                    }
                                }

                                // LabelID support
                                results.Poller.Formula = calculationEngine.ParseColumnFunctions(results.Poller.Formula, rowIDToValues);



                                // Each row's result is appended to the formula poller's statistics
                                // under that row's ID.
                                SetStatisticsValue(stat.RowID, results.CustomPollerAssignmentId, calculationEngine.Evaluate(results.Poller.Formula, new ParameterResolverDelegate(TableBasedPollerParamResolver)), results.Statistic);
                            }
                            // Recorded once, after all rows have been computed.
                            RecordPollerResults(results);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and processing moves on to the next poller; the
                        // failed poller records nothing further in this pass.
                        var msg = string.Format("Exception caught while processing poller({0})", key);
                        log.Warn(msg, ex);
                    }
                }
            }
        }

        void SetStatisticsValue(Guid customPollerAssignmentID, String rowValue, IList<Common.Models.CustomPollerStatistic> stats)
        {
            // Scalar results carry an empty row ID.
            SetStatisticsValue(String.Empty, customPollerAssignmentID, rowValue, stats);
        }

        void SetStatisticsValue(String rowID, Guid customPollerAssignmentID, String rowValue, IList<Common.Models.CustomPollerStatistic> stats)
        {
            float result = 0;
            Common.Models.CustomPollerStatistic statistic = null;
            // Parsing uses the current culture. Numeric text such as "12.5" builds a statistic
            // holding both the number and the text, while anything else builds a text-only
            // statistic. The timestamp is the current time in UTC.
            if (float.TryParse(rowValue, out result))
            {
                statistic = new Common.Models.CustomPollerStatistic(DateTime.Now.ToUniversalTime(), result, rowValue);
            }
            else
            {
                statistic = new Common.Models.CustomPollerStatistic(DateTime.Now.ToUniversalTime(), rowValue);
            }

            statistic.RowID = rowID;
            statistic.CustomPollerAssignmentID = customPollerAssignmentID;
            stats.Add(statistic);
        }

        Common.Models.CustomPollerStatistic FindStatisticsByRowID(String rowID, IList<Common.Models.CustomPollerStatistic> stats)
        {
            foreach (Common.Models.CustomPollerStatistic statistic in stats)
            {
                // Row IDs are compared after trimming, with a case-sensitive match, and the first
                // match is returned.
                if (statistic.RowID.Trim() == rowID.Trim())
                {
                    return statistic;
                }
            }
            return null;
        }

        /// <summary>
        /// Saves the poller results to the database and triggers it to be graphed and alerted
        /// </summary>
        /// <param name="results"></param>
        private void RecordPollerResults(PollerResults results)
        {
            // Table pollers store their whole statistic list together with their labels. Scalar
            // pollers store only the first statistic, so they need at least one.
            if (results.Poller.SNMPGetType.ToLowerInvariant() == "getsubtree")
            {
                CustomPollerStatusDAL.RecordTableStatus(results.CustomPollerAssignmentId, results.Statistic, results.Poller.IncludeHistoricStatistics);
                //Bug 42518 - NPM 6.3: fix CP label parsing on enum pollers
                CustomPollerLabelDAL.RecordLabels(results.Label);
            }
            else
            {
                Common.Models.CustomPollerStatistic statistic = results.Statistic[0];

                CustomPollerStatusDAL.RecordScalarStatus(results.CustomPollerAssignmentId, statistic.DateTime, statistic.AvgRate, statistic.Total, statistic.RawStatus, statistic.Status, results.Poller.IncludeHistoricStatistics);
            }

            // No need to record alarm threshold values as they may not be available or applicable for
            // the current state of the poller

            // Alerts and graphs just pick up from the database, so no need to actively trigger them
            // here.
        }

        /// <summary>
        /// Resolver function allows us to return values for keywords we suport
        /// such as node properties and formula parameters
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private Object SingularPollerParamResolver(string name)
        {
            // Names of added pollers resolve to their first statistic's RawStatus. Commas are
            // replaced with dots, so "3,5" produced by a comma-decimal culture becomes "3.5".
            if (parameters.ContainsKey(name))
            {
                return parameters[name].Statistic[0].RawStatus.ToString().Replace(',', '.');
            }
            else
            {
                // Every other name goes to MacroParser, which opens a new database connection on
                // each call.
                MacroParser resolver = new MacroParser();
                resolver.MyDBConnection = (System.Data.SqlClient.SqlConnection)ValteMex.Orion.Common.DatabaseFunctions.CreateConnection();
                // For node pollers the node fields are filled only when Node has been set; for
                // interface pollers the loaded interface supplies the object ID and name.
                if (isNodePoller)
                { //FB218551 - Avoid ActiveObject equals empty string.
                    if (node != null)
                    {
                        resolver.ObjectType = "Node";
                        resolver.ActiveObject = node.ID.ToString();
                        resolver.NodeID = node.ID;
                        resolver.NodeName = node.Name;
                    }
                }
                else
                    if (iInterface != null)
                    {
                        resolver.ObjectType = "Interface";
                        resolver.ActiveObject = iInterface.ID.ToString();
                        resolver.NetObjectID = iInterface.ID.ToString();
                        resolver.NetObjectName = iInterface.InterfaceName;
                        resolver.NodeID = iInterface.NodeID;
                        resolver.NodeName = node.Name;
                    }
                return resolver.ParseMacros(name, false).Replace(',', '.');
            }
        }

        /// <summary>
        /// Resolver function allows us to return values for keywords we suport
        /// such as node properties and formula parameters
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private Object TableBasedPollerParamResolver(string name)
        {
            float? result;

            // Staged parameters return their row value. A null value means the row is missing, and
            // the throw stops evaluation of that row's formula.
            if (tableBasedParameters.ContainsKey(name))
            {
                result = tableBasedParameters[name];

                if (!result.HasValue)
                {
                    throw new CalculationEngineException(Strings.Resources.NPMLIBCODE_LF0_19);
                }
                else
                {
                    // The dot replacement makes the value read as a decimal point in any culture,
                    // as in the singular resolver.
                    return result.ToString().Replace(',', '.');
                }
            }
            else
            {
                MacroParser resolver = new MacroParser();
                resolver.MyDBConnection = (System.Data.SqlClient.SqlConnection)ValteMex.Orion.Common.DatabaseFunctions.CreateConnection();


                // Table formulas always resolve macros in node context, whatever isNodePoller
                // says.
                if (node != null)
                {
                    resolver.ObjectType = "Node";
                    resolver.ActiveObject = node.ID.ToString();
                    resolver.NodeID = node.ID;
                    resolver.NodeName = node.Name;
                }
                return resolver.ParseMacros(name, false).Replace(',', '.');
            }
        }

        /// <summary>
        /// Get the pollerassignment and set either node or interface based on the assignmentId
        /// </summary>
        /// <param name="assignmentId"></param>
        public void GetDataFromAssignmentID(Guid assignmentId)
        {
            var assignment = CustomPollerAssignmentDAL.GetCustomPollerAssignment(assignmentId);

            // An InterfaceID of zero marks the assignment as belonging to a node; any other value
            // loads that interface for macro context.
            isNodePoller = (assignment.InterfaceID == 0);
            if (!isNodePoller)
                iInterface = InterfaceDAL.GetNpmInterface(assignment.InterfaceID);
        }

        /// <summary>
        ///
        /// </summary>
        public Boolean IsNodePoller
        {
            get { return isNodePoller; }
        }

        /// <summary>
        ///
        /// </summary>
        public ValteMex.Orion.Core.Common.Models.Interface Interface
        {
            get { return iInterface; }
        }

    }
}
