namespace SQLVb6Connection
{
    // values of TRACK_LOCK / TAVKABEL_LOCK [lockstate_kod]: 0 is an open lock,
    // any other value closes it (UnlockUser writes 2)
    public enum LockStates
    {
        UserUpload = 1,
        UserDismiss = 2
    }
}
