// Stand-in for the host's plug-in API, written for this project.
namespace Brarovo.Front.Api;

/// <summary>The host log.</summary>
public interface ILog
{
    void Info(string message);

    void InfoFormat(string format, params object[] args);

    void Warn(string message);

    void WarnFormat(string format, params object[] args);

    void Error(string message);

    void Error(string message, Exception exception);
}
