/*
 * Serializable struct bundling a numeric code, a message and a payload string.
 */
using System;

namespace ELNOVIK.ExileSkies
{
    [Serializable]
    public struct NodeResponse
    {
        public int Code;
        public string Message;
        public string Payload;
    }
}
