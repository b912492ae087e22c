/*
 * Defines the wire format both ends share: each frame is a Start byte, one type byte, the body
 * length written as decimal text, an End byte, then the body bytes. TcpMessage encodes a string
 * body with MessageEncoding and puts the header built by MessageHeader in front of it; the
 * connector's Parse reverses this.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ClassesDefinition
{
    public class TerminalProcessCommunicationMessage
    {
        #region VARIABLES
        public const byte Start = 2; // Message start flag
        public const byte End = 3; // Message end flag
        public const int TimeOutMiliSeconds = 30000; // Time out time
        public const string KEEP_ALIVE_STRING = "KEEP ALIVE!";
        public static readonly byte[] KEEP_ALIVE_MESSAGE = null;
        /// <summary>
        /// Code page 1255 from CodePagesEncodingProvider. Both ends must use the same encoding,
        /// because BodyLength counts encoded bytes rather than characters.
        /// </summary>
        public static Encoding MessageEncoding = CodePagesEncodingProvider.Instance.GetEncoding(1255);

        /// <summary>
        /// Each value is written as the frame's type byte: 0, 1 and 2 in declaration order.
        /// </summary>
        public enum MessageType
        {
            Message, // A normal message, will activate the message callback
            KeepAlive, // A keep alive message, won't activate any callbacks
            Control, // Will activate the control callback
        }

        public class MessageHeader
        {
            public MessageType Type { get; set; }

            public int BodyLength { get; set; }

            public MessageHeader(int bodyLength, MessageType type)
            {
                BodyLength = bodyLength;
                Type = type;
            }

            public byte[] ToByteArray()
            {
                List<byte> returnValue = new List<byte>();
                returnValue.Add(Start);// Start Flag

                returnValue.Add((byte)Type); // Type
                // Example: BodyLength 12 with type Control gives the bytes 2, 2, the encoded text
                // "12", then 3.
                returnValue.AddRange(MessageEncoding.GetBytes(BodyLength.ToString())); // Length
                returnValue.Add(End);// End Flag
                return returnValue.ToArray();
            }
        }

        public class TcpMessage
        {
            public MessageHeader Header { get; set; }

            public byte[] Body { get; set; }

            /// <summary>
            /// Leaves Header and Body null, so both must be set before ToByteArray is called.
            /// </summary>
            public TcpMessage()
            {

            }

            public TcpMessage(string message, MessageType type = MessageType.Message)
            {
                // The header length is taken from these encoded bytes, so a multi-byte character
                // counts more than once.
                Body = MessageEncoding.GetBytes(message);
                Header = new MessageHeader(Body.Length, type);
                Header.BodyLength = Body.Length;
            }

            public byte[] ToByteArray()
            {
                List<byte> returnValue = new List<byte>();

                returnValue.AddRange(Header.ToByteArray());
                returnValue.AddRange(Body);

                return returnValue.ToArray();
            }
        }
        #endregion
    }
}
