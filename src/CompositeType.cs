/*
 * Empty data contract with no data members, so an instance serializes with no fields.
 */
using System.Runtime.Serialization;

namespace PelraLin
{
    [DataContract]
    public class CompositeType
    {
    }
}
