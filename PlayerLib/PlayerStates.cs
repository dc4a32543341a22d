namespace PlayerLib
{
    /// <summary>
    /// What a StatusChange event of the native player reports: its lNum is a StateType and its
    /// lValue a value of the matching enum below (a plain number for SeekStepState).
    /// </summary>
    public enum StateType
    {
        LoadState,
        PlayState,
        ErrorState,
        SeekStepState
    }

    public enum PlayState
    {
        Play,
        Pause,
        Stop
    }

    public enum LoadState
    {
        Closed,
        Loading,
        Loaded
    }

    public enum ErrState
    {
        NoErr,
        Abort,
        CanNotReadMS,
        Fail,
        InvalidFileName,
        OutOfMemory,
        CannotConnect,
        CannotLoadSourceFilter,
        CannotRender,
        InvalidFileFormat,
        NotFound,
        Unused,
        UnknownFileType,
        UnsupportedStream,
        InvalidArgument,
        SeekFail,
        StepBackwardFail,
        SceneFail
    }

    /// <summary>
    /// The command that Player defers until a seek or a scene search ends.
    /// </summary>
    public enum ActionAfterSeek
    {
        None,
        StepBack,
        StepForward,
        Stop,
        Pause,
        Play,
        Close
    }
}
