/*
 * Serializable error text with helpers for filtering error lists. HasError treats a null object or
 * null/empty text as no error. CreateErrorMessagesList keeps only entries that have text and
 * returns null for a null list. For example, [null, new ErrorMessage(), new ErrorMessage("x")]
 * yields one entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types
{
    [DataContract(Name = "ErrorMessage", Namespace = "")]
    public class ErrorMessage
    {
        public ErrorMessage(string message = "")
        {
            Message = message;
        }

        [DataMember]
        public string Message { get; private set; }

        public static bool HasError(ErrorMessage errorMessage)
        {
            return !string.IsNullOrEmpty(errorMessage?.Message);
        }

        public static List<ErrorMessage> CreateErrorMessagesList(params ErrorMessage[] errorMessages)
        {
            return CreateErrorMessagesList(errorMessages.ToList());
        }

        public static List<ErrorMessage> CreateErrorMessagesList(List<ErrorMessage> errors)
        {
            return errors?.Where(HasError).ToList();
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Message) ? "" : Message;
        }
    }
}
