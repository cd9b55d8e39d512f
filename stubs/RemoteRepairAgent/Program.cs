// Stand-in for the local agent RemoteRepairAgent.exe and the repair server behind it. It is not the
// real agent: it asks no server for codes, sets up no Tailscale or OpenSSH, runs nothing on this
// machine and never updates itself. It only keeps the session state that the shell shows, computed
// from the requests it got, so that the shell can be started and each of its screens reached. The
// /operator/ routes play the technician's side.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RemoteRepair.Agent;

public static class Program
{
  public static async Task Main(string[] args)
  {
    var readyIndex = Array.IndexOf(args, "--shell-ready");
    if (readyIndex < 0 || readyIndex + 1 >= args.Length)
    {
      Console.Error.WriteLine("用法：RemoteRepairAgent [--no-open] --shell-ready <就绪文件路径>");
      Environment.Exit(2);
    }
    var readyPath = Path.GetFullPath(args[readyIndex + 1]);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    var state = new AgentState();
    var builder = WebApplication.CreateBuilder();
    builder.WebHost.UseUrls("http://127.0.0.1:0");
    var app = builder.Build();

    // Errors that no handler wrote (unknown path, wrong method, unreadable body) get the same
    // {"error": …} body as the handlers' own.
    app.UseStatusCodePages(context => Error(context.HttpContext.Response.StatusCode switch
    {
      404 => "找不到该接口",
      405 => "不支持该请求方法",
      _ => "请求内容无效"
    }, context.HttpContext.Response.StatusCode).ExecuteAsync(context.HttpContext));
    app.Use(async (context, next) =>
    {
      if (context.Request.Headers["X-Local-Token"] != token)
        await Error("本地令牌无效", 401).ExecuteAsync(context);
      else
        await next(context);
    });

    // Every handler runs under one lock, after any expired code or session has been ended, and
    // answers with the new state.
    IResult Locked(Func<IResult?> action)
    {
      lock (state)
      {
        if (state.ExpiresAt <= DateTimeOffset.Now && state.Phase != "ended")
          state.End(state.SessionShortId is null ? "连接码已过期，请刷新授权码。" : "本次维修授权已过期，连接已结束。");
        return action() ?? Results.Text(JsonSerializer.Serialize(state, Json), "application/json");
      }
    }

    app.MapGet("/api/state", () => Locked(() => null));
    foreach (var path in new[] { "/api/refresh-code", "/api/connect" })
      app.MapPost(path, (Confirmation body) => Locked(() =>
      {
        if (!body.Confirmed) return Error("请先阅读并同意授权说明", 400);
        state.Phase = "waiting";
        state.Message = "等待维修人员使用连接码连接";
        state.ConnectionCode = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        state.ExpiresAt = DateTimeOffset.Now.AddMinutes(15);
        state.SessionShortId = null;
        state.PendingApproval = null;
        state.CurrentJob = null;
        state.OperatorMessages.Clear();
        state.Log("已生成新的连接码");
        return null;
      }));
    app.MapPost("/api/decision", (Decision body) => Locked(() =>
    {
      var approval = state.PendingApproval;
      if (approval is null || body.Id != approval.Id) return Error("该确认请求已失效", 409);
      state.PendingApproval = null;
      state.CurrentJob = null;
      state.LastTask = new(approval.Title, body.Approved ? "completed" : "denied");
      state.Phase = body.Approved && approval.Type == "desktop_control" ? "desktop" : "connected";
      state.Log((body.Approved ? "已同意：" : "已拒绝：") + approval.Title);
      return null;
    }));
    app.MapPost("/api/update", (Confirmation body) => Locked(() =>
    {
      if (!body.Confirmed) return Error("请先确认安装更新", 400);
      if (state.UpdateAvailable is null) return Error("没有可安装的更新", 409);
      state.Version = state.UpdateAvailable.Version;
      state.UpdateAvailable = null;
      state.Log("已更新到 v" + state.Version);
      return null;
    }));
    app.MapPost("/api/disconnect", (HttpContext context) => Locked(() =>
    {
      state.End("已断开连接");
      state.SessionShortId = null;
      state.ExpiresAt = null;
      context.Response.OnCompleted(() => { app.Lifetime.StopApplication(); return Task.CompletedTask; });
      return null;
    }));

    app.MapPost("/operator/join", (Join body) => Locked(() =>
    {
      if (state.ConnectionCode is null || body.Code != state.ConnectionCode) return Error("连接码无效或已过期", 403);
      state.Phase = "connected";
      state.Message = "维修人员已连接";
      state.ConnectionCode = null;
      state.SessionShortId = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
      state.ExpiresAt = DateTimeOffset.Now.AddMinutes(90);
      state.Log("维修人员已连接，会话 " + state.SessionShortId);
      return null;
    }));
    app.MapPost("/operator/message", (OperatorMessage body) => Locked(() =>
    {
      state.OperatorMessages.Add(body with { CreatedAt = DateTimeOffset.Now });
      return null;
    }));
    app.MapPost("/operator/request", (Approval body) => Locked(() =>
    {
      if (state.SessionShortId is null || state.Phase == "ended") return Error("维修人员尚未连接", 409);
      state.PendingApproval = body with { Id = Guid.NewGuid().ToString("N") };
      state.CurrentJob = new(body.Title, body.Type, body.OriginalName);
      state.Phase = "approval";
      state.Log("维修人员请求确认：" + body.Title);
      return null;
    }));
    app.MapPost("/operator/update", (UpdateOffer body) => Locked(() =>
    {
      state.UpdateAvailable = body;
      return null;
    }));
    app.MapPost("/operator/end", (EndRequest body) => Locked(() =>
    {
      state.End(body.Message ?? "维修人员已结束本次连接");
      return null;
    }));

    await app.StartAsync();
    var url = app.Urls.First() + "/";
    state.Server = url;
    // The shell may read the ready file at any moment, so it only ever sees a whole one.
    Directory.CreateDirectory(Path.GetDirectoryName(readyPath)!);
    await File.WriteAllTextAsync(readyPath + ".tmp", JsonSerializer.Serialize(new { pid = Environment.ProcessId, version = state.Version, url, token, port = new Uri(url).Port }));
    File.Move(readyPath + ".tmp", readyPath, true);
    await app.WaitForShutdownAsync();
  }

  // Chinese text stays readable for a tester with curl, as in the framework's own JSON answers.
  private static readonly JsonSerializerOptions Json = new(JsonSerializerOptions.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

  private static IResult Error(string message, int status) => Results.Json(new { error = message }, statusCode: status);
}

internal sealed class AgentState
{
  public string Phase { get; set; } = "ready";
  public string Version { get; set; } = "1.0.0";
  public string Message { get; set; } = "请阅读授权说明，同意后生成连接码。";
  public string Server { get; set; } = "";
  public string? ConnectionCode { get; set; }
  public DateTimeOffset? ExpiresAt { get; set; }
  public string? SessionShortId { get; set; }
  public Approval? PendingApproval { get; set; }
  public Job? CurrentJob { get; set; }
  public List<OperatorMessage> OperatorMessages { get; } = [];
  public TaskResult? LastTask { get; set; }
  public List<LogEntry> Logs { get; } = [];
  public UpdateOffer? UpdateAvailable { get; set; }

  public void Log(string message) => Logs.Insert(0, new(DateTimeOffset.Now, message));

  public void End(string message)
  {
    Phase = "ended";
    Message = message;
    ConnectionCode = null;
    PendingApproval = null;
    CurrentJob = null;
    Log(message);
  }
}

internal sealed record Confirmation(bool Confirmed);
internal sealed record Decision(string? Id, bool Approved);
internal sealed record Join(string? Code);
internal sealed record EndRequest(string? Message);
internal sealed record OperatorMessage(string? Content, DateTimeOffset CreatedAt);
internal sealed record Approval(string? Id, string? Type, string? Title, string? Reason, string? Command, string? OriginalName, long? Size, string? Sha256);
internal sealed record Job(string? Title, string? Type, string? OriginalName);
internal sealed record TaskResult(string? Title, string Status);
internal sealed record LogEntry(DateTimeOffset Time, string Message);
internal sealed record UpdateOffer(string Version, long Size);
