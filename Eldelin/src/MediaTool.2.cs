/*
 * Enums for a media tool: its exit codes, the kinds of info tokens it reports, its input and
 * output formats, and its Src modes.
 */
namespace Eldelin
{
    /// <summary>
    /// Codes are explicit and grouped: 0 success, 1, 2 and 5 general failures, 100 and 101
    /// input/output, 200 to 202 problems with the media itself.
    /// </summary>
    public enum MediaToolExitCode
    {
        Success = 0,
        BadArguments = 1,
        InternalError = 2,
        InitFailed = 5,
        IoFailure = 100,
        FileNotFound = 101,
        CorruptMedia = 200,
        UnsupportedFormat = 201,
        UnsupportedAudioParams = 202,
    }

    public enum MediaToolInfoTokenType
    {
        Bitrate,
        SampleRate,
        BitsPerSample,
        Channels,
        Format,
        Mp3SeekTable,
        Trace,
        Error,
        LameDebug,
        LameMsg,
        LameError,
        XingHeader,
        FrameCount,
        EncoderInfo,
        AudioParams,
        Unknown,
    }

    public enum MediaToolInputFormat
    {
        Auto,
        Mp3,
        Aac,
        Alac,
        Wav,
        Flac,
        Aiff,
        Ogg,
        Unknown,
    }

    public enum MediaToolOutputFormat
    {
        None,
        PcmLe,
        PcmBe,
        Wav,
        Mp3,
        Aac,
        Flac,
    }

    public enum MediaToolSrcType
    {
        NoSrc,
        Cubic,
        SrcSincBest,
        SrcSincMedium,
        SrcSincFastest,
        SrcZoh,
        SrcLinear,
    }
}
