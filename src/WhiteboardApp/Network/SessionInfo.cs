namespace Norritec.WhiteboardApp.ConnectionMgmt
{
    /// <summary>
    /// What the session manager answers to a create-session request.
    /// </summary>
    public struct SessionInfo
    {
        public bool Valid;
        public string WorkerUrl;
        public ulong OrganizerKey;
        public ulong ParticipantKey;
        public string JsonData;
        public string UserName;
    }
}
