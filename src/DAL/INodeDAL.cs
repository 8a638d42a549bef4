/*
 * Declares building a Node from a reader row, with optional boolean flags.
 */
using System.Data;
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    public interface INodeDAL
    {
        Node CreateNode(IDataReader reader, params bool[] getObjects);
    }
}
