namespace Norritec.VgmMessage
{
    /// <summary>
    /// The first Int16 of every message between the whiteboard and the session manager/worker.
    /// </summary>
    public enum VgmMessageType : short
    {
        VgmGraphicObject = 0,
        VgmReqRefresh = 1,
        VgmFreezeSession = 2,
        VgmThawSession = 3,
        VgmClientDisconnect = 4,
        VgmSessionEnd = 5,
        VgmUserList = 6,
        VgmPenControl = 7,
        VgmTouchIndicator = 50,

        MsgCreateSession = 100,
        MsgJoinSession = 101,
        MsgJoinSessionWorker = 102,
        MsgTestServerConnetion = 103,
        MsgERROR = 104
    }

    public enum VgmMessageError : short
    {
        SUCCESS_MSG = 0,
        MAX_SESSIONS_ERROR = 1,
        MAX_USERS_REACHED = 2,
        REQUEST_REFUSED = 3         // unknown session key, or a login the server does not know
    }
}
