/*
 * Exposes static NodeDAL.CreateNode through INodeDAL, passing the reader and flags unchanged and
 * returning its result.
 */
using System.Data;
using ValteMex.Orion.Core.Common;
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    public class NodeDALStub : INodeDAL
    {
        public Node CreateNode(IDataReader reader, params bool[] getObjects)
        {
            return NodeDAL.CreateNode(reader, getObjects);
        }
    }
}
