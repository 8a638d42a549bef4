/*
 * Receives information-service pub/sub indications and removes NPM data that belongs to changed or
 * deleted nodes. When an Orion.Nodes instance is deleted, it deletes that node's interfaces, then
 * its custom poller assignments, then the NPM node record. When a node is modified, it deletes
 * only the node's custom poller assignments. Each DAL is resolved from the plugin's Unity
 * container at the moment it is needed. Any other indication or instance type is only logged.
 */
#region
using System;
using System.Linq;
using System.ServiceModel;

using Unity;

using ValteMex.InformationService.Contract2;
using ValteMex.InformationService.Contract2.PubSub;
using ValteMex.Logging;
using ValteMex.NPM.Common.Helpers;
using ValteMex.NPM.Common.Models;
using ValteMex.Orion.Core.Common;
using ValteMex.Orion.Core.Common.Indications;

#endregion

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// InstanceContextMode.Single makes one instance serve every call, so the log field is shared
    /// by all incoming indications.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal class NetObjectOperationNotificationSubscriber : INotificationSubscriber
    {
        private readonly Log log = new Log();

        public void OnIndication(string subscriptionId, string indicationType,
                                 PropertyBag indicationProperties, PropertyBag sourceInstanceProperties)
        {
            // Both branches read InstanceType and NodeId from this bag, so a missing bag stops
            // processing before any deletion.
            if (sourceInstanceProperties == null)
                throw new NullReferenceException("sourceInstanceProperties");

            // The info check means the joined property string is built only when it will actually
            // be written.
            if (log.IsInfoEnabled)
                log.InfoFormat("Pub/Sub Notification: ID: {0}, Type: {1}, properties: {2}",
                               subscriptionId, indicationType,
                               string.Join(", ", indicationProperties.Select(kvp => string.Format("{0} = {1}", kvp.Key, kvp.Value)).ToArray()));

            // The expected type strings are fetched on every call and compared to the incoming
            // type with ordinal string equality.
            var deletedType = IndicationHelper.GetIndicationType(IndicationType.Deletion);
            var modifiedType = IndicationHelper.GetIndicationType(IndicationType.Modification);
            if (indicationType == deletedType) // object deleted
            {
                var instanceType = sourceInstanceProperties.TryGet<string>("InstanceType");

                if (!string.IsNullOrEmpty(instanceType) && instanceType == "Orion.Nodes") // node deleted
                {
                    // Convert.ToInt32 accepts any convertible NodeId value, such as a boxed int or
                    // the string "42", which yields 42.
                    int nodeId = Convert.ToInt32(sourceInstanceProperties["NodeId"]);
                    IInterfaceDAL dal = NPMBusinessLayerPlugin.Container.Resolve<IInterfaceDAL>();
                    var nodeInterfaces = dal.GetNodeInterfaces(nodeId);
                    foreach (var nodeInterface in nodeInterfaces)
                    {
                        log.InfoFormat("Deleting interface I:{0} of Node N:{1}", nodeInterface.InterfaceID, nodeInterface.NodeID);
                        dal.DeleteInterface(nodeInterface);
                    }

                    var cpaDal = NPMBusinessLayerPlugin.Container.Resolve<ICustomPollerAssignmentDAL>();
                    foreach (var nodeCpa in cpaDal.GetAssignmentsForNode(nodeId))
                    {
                        log.InfoFormat("Deleting CustomPollerAssignment {0} for Node N:{1}", nodeCpa.CustomPollerAssignmentID, nodeId);
                        cpaDal.DeleteAssignment(nodeCpa);
                    }

                    // The NPM node record is removed last, after its interfaces and poller
                    // assignments.
                    var nodeDal = NPMBusinessLayerPlugin.Container.Resolve<INPMNodeDAL>();
                    nodeDal.DeleteNPMNode(nodeId);
                }
            }
            else if (indicationType == modifiedType) // object modified
            {
                var instanceType = sourceInstanceProperties.TryGet<string>("InstanceType");
                if (!string.IsNullOrEmpty(instanceType))
                {
                    if (instanceType == "Orion.Nodes") // node changed
                    {
                        int nodeId = Convert.ToInt32(sourceInstanceProperties["NodeId"]);

                        // A modification clears every custom poller assignment of the node, but
                        // leaves its interfaces and the NPM node record in place.
                        var cpaDal = NPMBusinessLayerPlugin.Container.Resolve<ICustomPollerAssignmentDAL>();
                        foreach (var nodeCpa in cpaDal.GetAssignmentsForNode(nodeId))
                        {
                            log.InfoFormat("Deleting CustomPollerAssignment {0} for Node N:{1}", nodeCpa.CustomPollerAssignmentID, nodeId);
                            cpaDal.DeleteAssignment(nodeCpa);
                        }
                    }
                }
            }
        }
    }
}
