/*
 * Parses one HTTP message, either a POST request or a response, from the front of a text buffer
 * and returns any text that follows it. ConsumeMessage first resets the parsed fields through
 * Init. It then splits the header at the first blank line, reads the start line and the
 * colon-separated header lines, and takes the body by a Content-Length counted in UTF-8 bytes.
 * Results are left in public fields, read through GetHeaderValue and the two length getters. When
 * the body has not fully arrived, the message stays unparsed and the whole input comes back as the
 * remainder.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ValvaLix
{
    public class HTTPMessage
    {
        private const string kCRLF = "\r\n";
        public Dictionary<string, string> mHeaders;
        public string mBody;
        /// <summary>
        /// Set true only once a header line with both a name and a value is stored, and cleared
        /// again by Init.
        /// </summary>
        public bool mValidMessage;
        public DateTime mTimeOfEntry;
        public enum eMessageType { unknown, request, response };
        public eMessageType mMsgType;
        public string mRequestResource;
        public string mResponseStatusCode;
        public string mResponseStatusMessage;
        /// <summary>
        /// The byte length is the parsed Content-Length, while the char length is set only when the
        /// body's UTF-8 byte count equals it exactly.
        /// </summary>
        private int mContentByteLen, mContentCharLen;
        public int mInsertSequence;
        public string mRawMessage;

        public bool ValidMessage
        {
            get { return mValidMessage; }
        }

        public HTTPMessage()
        {
            Init();
        }

        /// <summary>
        /// mHeaders uses the default comparer, so the key must match the stored, trimmed name with
        /// exact case.
        /// </summary>
        public string GetHeaderValue(string inKey, string inDefault)
        {
            string responseValue;
            if (mHeaders.TryGetValue(inKey, out responseValue))
            {
                return responseValue;
            }
            return inDefault;

        }

        /// <summary>
        /// Resets parse results only, leaving mRawMessage, mTimeOfEntry and mInsertSequence as they
        /// are.
        /// </summary>
        private void Init()
        {
            mValidMessage = false;
            mRequestResource = "";
            mResponseStatusCode = "";
            mResponseStatusMessage = "";
            mMsgType = eMessageType.unknown;
            mHeaders = new Dictionary<string, string>();
            mBody = null;
            mContentByteLen = 0;
            mContentCharLen = 0;
        }

        public string ConsumeMessage(string inMessage)
        {
            const string kCRLFCRLF = "\r\n\r\n";
            int j;
            string responseRemainder = "";
            Encoding enc = Encoding.UTF8;
            mTimeOfEntry = DateTime.Now;
            Init();

            mRawMessage = inMessage;
            //find index of the end of the header
            int splitIndex = inMessage.IndexOf(kCRLFCRLF);
            if (splitIndex == -1)
            {
                throw new ArgumentException("Message is not HTTP complete.");
            }
            string fullHeader = inMessage.Substring(0, splitIndex);

            string[] headerLines;
            string[] messageTypeParams;
            // Splitting on '\r' alone leaves a leading '\n' on every line after the first, which
            // the Trim calls below remove.
            headerLines = fullHeader.Split('\r');
            if (headerLines.Length < 1)
            {
                throw new ArgumentException("Message does not have a complete HTTP header");
            }
            // At most three parts, so a status message of several words stays whole.
            messageTypeParams = headerLines[0].Split(new char[] { ' ' }, 3);
            // POST is the only request method accepted, so a line such as "GET / HTTP/1.1" stays
            // unknown and throws. For "HTTP/1.1 404 Not Found" the code becomes "404" and the
            // message "Not Found".
            if (messageTypeParams[0] == "POST")
            {
                if (messageTypeParams.Length < 2)
                {
                    throw new ArgumentException("HTTP request line is incomplete.");
                }
                mMsgType = eMessageType.request;
                mRequestResource = messageTypeParams[1];
            }
            else if (messageTypeParams[0].StartsWith("HTTP"))
            {
                if (messageTypeParams.Length < 2)
                {
                    throw new ArgumentException("HTTP status line is incomplete.");
                }
                mMsgType = eMessageType.response;
                //params line should be: HTTP/<ver> <retcode> <retmsg>
                mResponseStatusCode = messageTypeParams[1];
                mResponseStatusMessage = messageTypeParams.Length > 2 ? messageTypeParams[2].Trim() : "";
            }
            if (mMsgType == eMessageType.unknown)
            {
                throw new Exception("HTTP Message has unknown header.");
            }


            int contentLength = 0;
            string paramLine;
            int colonPosition;
            string key;
            string value;
            for (j = 1; j < headerLines.Length; j++)
            {
                paramLine = headerLines[j];
                colonPosition = paramLine.IndexOf(':');
                // The colon can be neither first nor last, so a line like "X-Empty:" is skipped. A
                // repeated name with identical case makes Add throw.
                if (colonPosition > 0 && colonPosition < paramLine.Length - 1)
                {
                    key = paramLine.Substring(0, colonPosition).Trim();
                    value = paramLine.Substring(colonPosition + 1).Trim();
                    mHeaders.Add(key, value);
                    // Header names are case-insensitive.
                    if (string.Equals(key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!int.TryParse(value, out contentLength) || contentLength < 0)
                        {
                            throw new ArgumentException("HTTP Content-Length is not valid.");
                        }
                        mContentByteLen = contentLength;
                    }
                    mValidMessage = true;
                }
            }

            // With no Content-Length, or a value of 0, there is no body and everything after the
            // blank line is the remainder.
            if (contentLength > 0)
            {
                string allContent = inMessage.Substring(splitIndex + 4);
                int bodyByteLength = enc.GetByteCount(allContent);

                // Lengths are compared in UTF-8 bytes, so a body "é" (one char, two bytes) matches
                // a Content-Length of 2.
                if (bodyByteLength == mContentByteLen)
                {
                    mBody = allContent;
                    mContentCharLen = mBody.Length;
                }
                else if (bodyByteLength > mContentByteLen)
                {
                    //clean up the excess
                    int fullLength = enc.GetByteCount(inMessage);
                    byte[] fullBytes = enc.GetBytes(inMessage);
                    // The body starts after the header's bytes, which may be more than its
                    // characters.
                    j = enc.GetByteCount(inMessage.Substring(0, splitIndex + 4));
                    if (j + mContentByteLen < fullLength)
                    {
                        mBody = enc.GetString(fullBytes, j, mContentByteLen);
                    }
                    j += mContentByteLen;
                    if (j < fullLength)
                    {
                        responseRemainder = enc.GetString(fullBytes, j, fullLength - j);
                    }
                }
                else
                {
                    //body is shorter than content-length byte count we found
                    //need to wait for more of the message
                    Init();
                    responseRemainder = inMessage;
                }
            }
            else
            {
                // Like the body branch, the remainder is cut at a byte offset and then decoded
                // back to text.
                j = enc.GetByteCount(inMessage.Substring(0, splitIndex + 4));
                int messageLength = enc.GetByteCount(inMessage);
                if (messageLength > j)
                {
                    byte[] fullBytes = enc.GetBytes(inMessage);
                    responseRemainder = enc.GetString(fullBytes, j, messageLength - j);
                }
            }
            return responseRemainder;
        }

        /// <summary>
        /// Returns 0 until a body whose byte count equals Content-Length has been read.
        /// </summary>
        public int GetContentCharLength()
        {
            return mContentCharLen;
        }

        public int GetContentByteLength()
        {
            return mContentByteLen;
        }
    }
}
