using System;

namespace ZalmeLix.Licensing;

internal class ReleaseInstallException : Exception
{
    public ReleaseInstallException(string message)
        : base(message)
    {
    }
}

internal sealed class TransientDownloadException : ReleaseInstallException
{
    public TransientDownloadException(string message)
        : base(message)
    {
    }
}
