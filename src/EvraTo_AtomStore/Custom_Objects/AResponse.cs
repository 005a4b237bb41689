/*
 * Result envelope from getRespose: a success flag, a message and one id, which is the document id
 * or a code.
 */
namespace EvraTo_AtomStore.Custom_Objects
{
    public class AResponse
    {
        public bool OK { get; set; }
        public string Message { get; set; }
        public int? MessageId { get; set; }
        public byte[] MessageByteArray { get; set; }
    }
}
