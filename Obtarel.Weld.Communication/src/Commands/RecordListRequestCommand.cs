/*
 * Requests the record list as record 0, block 0 of a record request.
 */
namespace Obtarel.Weld.Communication.Commands
{

    public class RecordListRequestCommand : RecordRequestCommand 
    {
        public RecordListRequestCommand() : base(0,0){}
    }
}
