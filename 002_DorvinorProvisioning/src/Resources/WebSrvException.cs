/*
 * An application exception that carries an optional description beside the base message. Message
 * appends that description on a new line when it is set. The description survives serialization
 * because GetObjectData stores it under a key and the protected constructor reads it back. Both
 * must keep using the same key name.
 */
using System;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
using System.Resources;
using System.Runtime.Serialization;

namespace Dorvinor.Provisioning.Resources
{
    [Serializable]
    public class WebSrvException : ApplicationException, ISerializable
    {
        private String description;

        public WebSrvException() : base() { }
        public WebSrvException(String msg) : base(msg) { }
        public WebSrvException(String msg, Exception innerException) : base(msg, innerException) { }

        public override string Message
        {
            get {
                String msg = base.Message;
                // With a null description, Message returns the base message unchanged.
                if (description != null)
                {
                    msg = msg + Environment.NewLine + " WebSrvException description: " + description;
                }

                return msg;
            }
        }

        protected WebSrvException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Must read the same key that GetObjectData writes, or deserialization loses the
            // description.
            this.description = info.GetString("WebSrvDescription");
        }

        #region ISerializable Members

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("WebSrvDescription", this.description);
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Chains to the message-only constructor, then stores the description.
        /// </summary>
        public WebSrvException(String msg, String description) : this(msg)
        {
            this.description = description;
        }

        public WebSrvException(String msg, String description, System.Exception innerException)
            : this(msg, innerException)
        {
            this.description = description;
        }

        #endregion
    }
}
