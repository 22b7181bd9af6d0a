/*
 * Holds one received tag reading and formats it for display. DataHex gives the bytes as
 * dash-separated hex or an error text, and DataAscii decodes them as UTF-8, or shows a resource
 * string instead when they are a UID.
 */
using System;
using System.Text;

namespace FentaTia
{
    class TagLog
    {
        public DateTime ReceivedDateTime { get; set; }
        public byte[] Data { get; set; }
        public bool IsUID { get; set; }
        public SolviLia.TagErrorCodes? Code { get; set; }
        public bool IsError { get; set; }
        public string DataHex
        {
            get
            {
                if (IsError)
                {
                    // The error code is shown only if one is set, so a null Code gives just
                    // "Error".
                    return "Error" + (Code.HasValue ? ": " + Code.ToString() : "");
                }
                else
                {
                    return Data == null ? string.Empty : BitConverter.ToString(Data);
                }
            }
        }
        public string DataAscii
        {
            get
            {
                return Data == null
                    ? string.Empty
                    : (IsUID
                        ? Properties.Resources.TagLogUIDString
                        : System.Text.Encoding.UTF8.GetString(Data));
            }
        }
    }
}
