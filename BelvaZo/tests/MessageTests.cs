/*
 * Checks Message's line format and helpers: encoding then decoding returns every field, bad lines
 * decode to an empty message, FormatError reports only failures, and GetSafeLogStr hides a PIN.
 */
using Xunit;
using Message = BelvaZo.IPC.Message;

namespace BelvaZo.Tests
{
    public class MessageTests
    {
        [Fact]
        public void WireFormatGivesBackTheSameMessage()
        {
            // The first argument holds the ';' and '=' separators of the wire line, plus an
            // already escaped-looking "%3D", so the round trip must escape and unescape without
            // altering any of them.
            var sent = new Message(IPC.IPC_CMD_WDE_INFO, new[] { "Blue=sky;42%3D", "jo@example.com" });
            sent.PopulateResponse(Constants.ERR_INVALIDPARAM, new[] { "bad", "input" });

            Message received = Message.StringToMessage(Message.MessageToString(sent));

            Assert.Equal(IPC.IPC_CMD_WDE_INFO, received.cmd);
            Assert.Equal(new[] { "Blue=sky;42%3D", "jo@example.com" }, received.cmdArgs);
            Assert.Equal(Constants.ERR_INVALIDPARAM, received.responseCode);
            Assert.Equal(new[] { "bad", "input" }, received.responseArgs);
        }

        /// <summary>
        /// Covers null, empty, no '=' part, two '=' signs, a non-numeric response code and a
        /// non-numeric command. Each must yield cmd 0, null args and an UNINITIALIZED code rather
        /// than throw.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("1002;no-response-part")]
        [InlineData("1002=0=1")]
        [InlineData("1002;x=ok")]
        [InlineData("abc=0")]
        public void EmptyOrMalformedLineGivesEmptyMessage(string line)
        {
            Message msg = Message.StringToMessage(line);

            Assert.Equal(0, msg.cmd);
            Assert.Null(msg.cmdArgs);
            Assert.Equal(Constants.UNINITIALIZED, msg.responseCode);
        }

        [Fact]
        public void FormatErrorOnlyForNegativeCodes()
        {
            var msg = new Message(IPC.IPC_CMD_REGISTER);

            // An OK code gives null even when response text is present.
            msg.PopulateResponse(Constants.OK, "fine");
            Assert.Null(msg.FormatError());

            msg.PopulateResponse(Constants.ERR_INVALIDPARAM, "Missing email address");
            // The code and the response text are joined by ": ".
            Assert.Equal("Error -100: Missing email address", msg.FormatError());

            msg.PopulateResponse(Constants.ERR_NOTEXIST);
            // Without response text, only "Error " and the code remain.
            Assert.Equal("Error -102", msg.FormatError());
        }

        [Fact]
        public void SafeLogStrMasksOnlyThePinOfWdeInfo()
        {
            var args = new[] { "285714", "jo@example.com" };

            // Args are joined by ", ". For WDE_INFO the first one is shown as "XXXXX" whatever its
            // length, here six digits.
            Assert.Equal("1006; XXXXX, jo@example.com", new Message(IPC.IPC_CMD_WDE_INFO, args).GetSafeLogStr());
            // The same args under another command are logged unmasked.
            Assert.Equal("1003; 285714, jo@example.com", new Message(IPC.IPC_CMD_REGISTER, args).GetSafeLogStr());
        }
    }
}
