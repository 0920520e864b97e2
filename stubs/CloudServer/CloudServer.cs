// Stand-in for the vendor cloud and the combo service, written for this project: a small HTTP
// server on localhost whose state is a JSON file (see example/data/kds-config.json).
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.StandIn;

/// <summary>
/// Serves the cloud routes the plug-in calls and the combo list. The state file holds
/// {"data": {queueTypes, queueGroups, terminals}, "combos": [{sourceActionId, kitchenTag}]};
/// it is read at start and by <see cref="Reload"/>, and changes are kept in memory only.
/// Routes: / answers {}, /api/internal/kor/config a KdsConfigResponse, /api/internal/kor/terminal/set-status
/// takes {terminalCode, status}, /api/combo/specifications answers the combo list.
/// </summary>
public sealed class CloudServer : IDisposable
{
    private readonly object _gate = new();
    private readonly string _stateFile;
    private readonly HttpListener _listener = new();
    private readonly Thread _thread;
    private JObject _state;

    /// <summary>Loads the state file and starts answering on http://localhost:port/.</summary>
    public CloudServer(string stateFile, int port)
    {
        _stateFile = Path.GetFullPath(stateFile);
        Reload();
        Address = new Uri($"http://localhost:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _thread = new Thread(Serve) { IsBackground = true, Name = "CloudServer" };
        _thread.Start();
    }

    public Uri Address { get; }

    /// <summary>Where each request is written as "METHOD path -> status"; null for nowhere.</summary>
    public TextWriter Log { get; set; }

    /// <summary>Reads the state file again, dropping the changes made since.</summary>
    public void Reload()
    {
        var state = JObject.Parse(File.ReadAllText(_stateFile));
        lock (_gate)
        {
            _state = state;
        }
    }

    /// <summary>The isActive the cloud holds for a terminal; throws for an unknown code.</summary>
    public bool IsTerminalActive(string code)
    {
        lock (_gate)
        {
            return (bool)(FindTerminal(code) ?? throw new ArgumentException($"No terminal {code}.", nameof(code)))["isActive"];
        }
    }

    public void Dispose()
    {
        _listener.Close();
        _thread.Join();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The listener was closed.
                return;
            }

            try
            {
                Respond(context);
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is IOException)
            {
                // The client went away, or the listener answered the request itself (e.g. 411).
            }
        }
    }

    private void Respond(HttpListenerContext context)
    {
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        {
            body = reader.ReadToEnd();
        }

        int status;
        string answer;
        try
        {
            lock (_gate)
            {
                (status, answer) = Answer(context.Request.Url.AbsolutePath, body);
            }
        }
        catch (Exception e)
        {
            (status, answer) = (500, new JObject { ["error"] = true, ["message"] = e.Message }.ToString());
        }

        Log?.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {status}");
        var bytes = Encoding.UTF8.GetBytes(answer);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private (int Status, string Answer) Answer(string path, string body)
    {
        switch (path)
        {
            case "/":
                // The host's connection check.
                return (200, "{}");

            case "/api/internal/kor/config":
                return (200, new JObject
                {
                    ["data"] = _state["data"],
                    ["error"] = false,
                    ["warning"] = false,
                    ["formValidationError"] = false,
                }.ToString());

            case "/api/internal/kor/terminal/set-status":
                var request = JObject.Parse(body);
                var terminal = FindTerminal((string)request["terminalCode"]);
                if (terminal == null)
                {
                    return (404, new JObject { ["error"] = true, ["message"] = $"No terminal {request["terminalCode"]}." }.ToString());
                }

                terminal["isActive"] = (bool)request["status"];
                return (200, "{}");

            case "/api/combo/specifications":
                return (200, (_state["combos"] ?? new JArray()).ToString());

            default:
                return (404, new JObject { ["error"] = true, ["message"] = $"No route {path}." }.ToString());
        }
    }

    private JObject FindTerminal(string code) =>
        _state["data"]?["terminals"]?.OfType<JObject>().FirstOrDefault(t => (string)t["code"] == code);
}
