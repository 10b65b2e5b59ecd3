/*
 * One named entitlement, read from an entitlement token's payload.
 */
namespace Shared.Client.Tokens
{
    public class Entitlement
    {
        public string Name { get; set; }
    }
}
