/*
 * Immutable, serializable description of one gateway endpoint with value equality. Two instances
 * are equal when id, address, protocol and weight all match, and the hash code is built from the
 * same four fields so that equal values hash alike.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
	[DataContract]
	public struct Gateway
	{
		[DataMember(Name = "id")] public readonly string Id;
		[DataMember(Name = "address")] public readonly string Address;
		[DataMember(Name = "protocol")] public readonly string Protocol;
		[DataMember(Name = "weight")] public readonly int Weight;

		public Gateway(string id, string address, string protocol, int weight)
		{
			Id = id;
			Address = address;
			Protocol = protocol;
			Weight = weight;
		}


		public override string ToString()
		{
			return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
		}

		#region Equals

		private bool Equals(Gateway other)
		{
			return Weight == other.Weight && string.Equals(Protocol, other.Protocol) &&
			       string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
		}

		public override bool Equals(object obj)
		{
			// A null or any object that is not a Gateway compares unequal.
			if (!(obj is Gateway))
				return false;

			return Equals((Gateway) obj);
		}

		public override int GetHashCode()
		{
			// Unchecked lets the multiply-and-xor overflow wrap, each step multiplies by 397, and
			// null strings contribute 0. Example: Weight 1 with all strings null gives
			// 1*397*397*397 = 62570773.
			unchecked
			{
				var hashCode = Weight;
				hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
				return hashCode;
			}
		}

		public static bool operator ==(Gateway left, Gateway right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(Gateway left, Gateway right)
		{
			return !left.Equals(right);
		}

		#endregion
	}
}
