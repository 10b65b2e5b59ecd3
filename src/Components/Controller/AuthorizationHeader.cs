/*
 * A plain data holder with one settable Authorization string property.
 */
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public class AuthorizationHeader
    {
        public string Authorization { get; set; }
    }
}
