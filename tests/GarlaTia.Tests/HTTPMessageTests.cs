/*
 * Checks how HTTPMessage parses HTTP-style requests and responses: the start line, the headers, a
 * body whose Content-Length counts UTF-8 bytes, and the text left over after one message. Each
 * test builds input, mostly through Frame, passes it to ConsumeMessage, and checks the parsed
 * fields, the header lookups and the returned remainder. Some tests reuse one instance to show
 * that a second parse keeps nothing from the first. Malformed headers are expected to throw.
 */
using System;
using System.Text;
using ValvaLix;
using Xunit;

namespace GarlaTia.Tests
{
    public class HTTPMessageTests
    {
        /// <summary>
        /// Adds a fixed Request-ID of 7 and a Content-Length counted in UTF-8 bytes rather than
        /// characters, so bodies with accented letters are still framed correctly; "&lt;data/&gt;"
        /// gives 7.
        /// </summary>
        private static string Frame(string startLine, string body)
        {
            return startLine + "\r\nRequest-ID: 7\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body)
                + "\r\n\r\n" + body;
        }

        [Fact]
        public void RequestIsParsed()
        {
            HTTPMessage message = new HTTPMessage();

            string rest = message.ConsumeMessage(Frame("POST /Services/Relay HTTP/1.1", "<data/>"));

            // An empty remainder means the frame was consumed up to the last body byte and nothing
            // was left over.
            Assert.Equal("", rest);
            Assert.True(message.ValidMessage);
            Assert.Equal(HTTPMessage.eMessageType.request, message.mMsgType);
            Assert.Equal("/Services/Relay", message.mRequestResource);
            Assert.Equal("7", message.GetHeaderValue("Request-ID", ""));
            // GetHeaderValue returns its second argument when the header is absent.
            Assert.Equal("none", message.GetHeaderValue("Device-Address", "none"));
            Assert.Equal("<data/>", message.mBody);
        }

        [Fact]
        public void ResponseIsParsed()
        {
            HTTPMessage message = new HTTPMessage();

            // The start line begins with the protocol version instead of a method, which is what
            // marks it as a response with code 409 and message "Conflict".
            message.ConsumeMessage(Frame("HTTP/1.1 409 Conflict", "<data/>"));

            Assert.Equal(HTTPMessage.eMessageType.response, message.mMsgType);
            Assert.Equal("409", message.mResponseStatusCode);
            Assert.Equal("Conflict", message.mResponseStatusMessage);
            Assert.Equal("<data/>", message.mBody);
        }

        [Fact]
        public void ContentLengthCountsUtf8Bytes()
        {
            HTTPMessage message = new HTTPMessage();

            // 11 characters, 13 bytes.
            string rest = message.ConsumeMessage(Frame("POST /r HTTP/1.1", "héllo wörld"));

            Assert.Equal("", rest);
            Assert.Equal("héllo wörld", message.mBody);
            // The byte length is expected to match the declared Content-Length, and the character
            // length to match the body string.
            Assert.Equal(13, message.GetContentByteLength());
            Assert.Equal(11, message.GetContentCharLength());

            // Header names are case-insensitive.
            rest = message.ConsumeMessage("POST /r HTTP/1.1\r\ncontent-length: 4\r\n\r\nbody");

            Assert.Equal("", rest);
            Assert.Equal("body", message.mBody);
        }

        [Fact]
        public void TextAfterTheMessageIsReturnedAsRemainder()
        {
            string second = Frame("POST /second HTTP/1.1", "two");
            HTTPMessage message = new HTTPMessage();

            // A header of more bytes than characters.
            string rest = message.ConsumeMessage(Frame("POST /première HTTP/1.1", "ünë") + second);

            // The resource and the body both contain two-byte letters. The remainder starts
            // exactly at `second` only if the parser turns the byte-counted body length into the
            // right character offset.
            Assert.Equal("ünë", message.mBody);
            Assert.Equal(second, rest);

            // Without Content-Length the message has no body: all after the blank line is left.
            // The same instance keeps nothing of the last message.
            rest = message.ConsumeMessage("POST /première HTTP/1.1\r\nRequest-ID: 1\r\n\r\n" + second);

            Assert.True(message.ValidMessage);
            // With no Content-Length, mBody is expected to stay null rather than empty, and the
            // byte length to be 0.
            Assert.Null(message.mBody);
            Assert.Equal(0, message.GetContentByteLength());
            Assert.Equal(second, rest);
        }

        [Fact]
        public void ShortBodyHandsWholeInputBack()
        {
            string input = Frame("POST /r HTTP/1.1", "whole body");
            // Dropping three characters leaves the body short of its declared 10 bytes.
            input = input.Substring(0, input.Length - 3);
            HTTPMessage message = new HTTPMessage();

            string rest = message.ConsumeMessage(input);

            // An incomplete message hands the whole input back unchanged, so the caller can append
            // more data and try again.
            Assert.Equal(input, rest);
            Assert.False(message.ValidMessage);
        }

        [Fact]
        public void MalformedHeaderIsRejected()
        {
            HTTPMessage message = new HTTPMessage();

            // A Content-Length that is not a number is rejected.
            Assert.Throws<ArgumentException>(() => message.ConsumeMessage("POST /r HTTP/1.1\r\nContent-Length: ten\r\n\r\nbody"));
            // A negative Content-Length is rejected as well.
            Assert.Throws<ArgumentException>(() => message.ConsumeMessage("POST /r HTTP/1.1\r\nContent-Length: -4\r\n\r\nbody"));
            // Repeating a header name is treated as malformed.
            Assert.Throws<ArgumentException>(() => message.ConsumeMessage("POST /r HTTP/1.1\r\nRequest-ID: 1\r\nRequest-ID: 2\r\n\r\n"));
            // Only ThrowsAny is used here, so any exception type passes for a GET with no
            // Content-Length.
            Assert.ThrowsAny<Exception>(() => message.ConsumeMessage("GET /r HTTP/1.1\r\nRequest-ID: 1\r\n\r\n"));
        }
    }
}
