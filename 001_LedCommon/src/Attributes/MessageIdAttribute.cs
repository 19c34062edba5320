/*
 * Attribute holding a message id, an explanation text and a byte count.
 */
using System;

namespace Led.Common.Attributes
{
    public class MessageIdAttribute : Attribute
    {
        public int MessageId { get; set; }
        public string Explanation { get; set; }

        public int ByteCount { get; set; }
    }
}
