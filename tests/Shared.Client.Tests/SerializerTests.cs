/*
 * Checks the JSON serializer on client contract types. Property names follow the contracts'
 * attributes, including hyphenated keys and a fixed id. Empty input yields null, while truncated
 * JSON raises FormatException. Display and localized texts resolve to real strings.
 */
using System;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Utility.Json;
using Xunit;

namespace Shared.Client.Tests
{
    public class SerializerTests
    {
        [Fact]
        public void ContractsKeepTheirAttributeNames()
        {
            // DisconnectedGateway writes its fixed id beside the site and gateway ids passed in.
            Assert.Equal("{\"id\":\"staticid\",\"site-id\":\"s1\",\"gw-id\":\"g1\"}",
                Serializer.ToJson(new DisconnectedGateway("s1", "g1")));
            Assert.Equal("{\"Message\":\"failed\"}", Serializer.ToJson(new ErrorMessage("failed")));
            Assert.Equal("failed", Serializer.ToObject<ErrorMessage>("{\"Message\":\"failed\"}").Message);
        }

        [Fact]
        public void EmptyJsonIsNullAndMalformedJsonIsAFormatError()
        {
            Assert.Null(Serializer.ToObject<ErrorMessage>(""));
            Assert.Throws<FormatException>(() => Serializer.ToObject<ErrorMessage>("{\"Message\":"));
        }

        [Fact]
        public void DisplayMessagesComeFromTheResource()
        {
            Assert.StartsWith("Please contact", DisplayMessages.PleaseContactYourAdministrator);
            Assert.NotEqual("Warning.SignOutAfterIdle", I18NHelper.Localize("Warning.SignOutAfterIdle"));
        }
    }
}
