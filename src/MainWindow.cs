/*
 * A WPF window that fronts a local agent process. On load it reuses a running agent or starts one,
 * then waits for a ready file that gives the agent's pid, address and token. It sets up the shared
 * HttpClient with that address and an X-Local-Token header, and polls /api/state on a dispatcher
 * timer. Each state document is rendered into the panels and bound lists. Button handlers POST to
 * agent endpoints and then refresh at once. Closing the window is intercepted so that
 * /api/disconnect is attempted before the window really closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace RemoteRepair.Shell;

public partial class MainWindow : Window
{
  /// <summary>
  /// Shared by every request. Its 5-second timeout is set in the constructor, and its base address
  /// and token header are set once in OnLoaded; all calls pass paths relative to that base.
  /// </summary>
  private readonly HttpClient http = new();
  /// <summary>
  /// The agent is given this path through --shell-ready and is expected to write its ShellReady
  /// JSON there; TryReadReady reads it back.
  /// </summary>
  private readonly string readyPath;
  private readonly DispatcherTimer pollTimer;
  /// <summary>
  /// This token is passed to every HTTP call and to the startup delay, so a cancellation shows up
  /// as OperationCanceledException, which RefreshStateAsync silently ignores.
  /// </summary>
  private readonly CancellationTokenSource lifetime = new();
  private Process? agentProcess;
  private ShellReady? ready;
  /// <summary>
  /// closing blocks a second disconnect while one is in flight; allowClose is the flag that lets
  /// OnClosing stop cancelling the close.
  /// </summary>
  private bool closing;
  private bool allowClose;
  /// <summary>
  /// Stops a timer tick and a button-triggered refresh from overlapping; both run on the UI thread,
  /// so a plain bool is enough.
  /// </summary>
  private bool polling;
  /// <summary>
  /// Last phase seen from /api/state; OnUpdateClick allows updates only when it is "ready" or
  /// "ended".
  /// </summary>
  private string currentPhase = "ready";
  /// <summary>
  /// Empty whenever no approval is pending, which makes OnDecisionClick return without posting.
  /// </summary>
  private string currentApprovalId = "";
  /// <summary>
  /// Remembers the code on screen so the copy status is cleared only when the code actually
  /// changes, not on every poll.
  /// </summary>
  private string renderedCode = "";
  public ObservableCollection<string> OperatorMessages { get; } = [];
  public ObservableCollection<string> Logs { get; } = [];

  public MainWindow()
  {
    this.InitializeComponent();
    // Points the XAML bindings at this window so they reach OperatorMessages and Logs.
    this.DataContext = this;
    http.Timeout = TimeSpan.FromSeconds(5);
    readyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteRepair", "shell-ready.json");
    // Polling starts only in OnLoaded, after the agent is ready and the client has its address.
    pollTimer = new()
    {
      Interval = TimeSpan.FromMilliseconds(1200)
    };
    pollTimer.Tick += PollTimer_Tick;
    Loaded += OnLoaded;
  }

  private async void OnLoaded(object sender, RoutedEventArgs e)
  {
    try
    {
      // The base address and header must be in place before the first request. Remove-then-Add
      // keeps exactly one token header.
      ready = await WaitForAgentAsync();
      http.BaseAddress = new Uri(string.IsNullOrWhiteSpace(ready.Url) ? $"http://127.0.0.1:{ready.Port}/" : ready.Url);
      http.DefaultRequestHeaders.Remove("X-Local-Token");
      http.DefaultRequestHeaders.Add("X-Local-Token", ready.Token);
      StatusText.Text = "本地安全通道已就绪 · v" + ready.Version;
      LoadingPanel.Visibility = Visibility.Collapsed;
      MainPanel.Visibility = Visibility.Visible;
      pollTimer.Start();
      // Refreshes immediately so the first state appears without waiting for the first 1200 ms
      // tick.
      await RefreshStateAsync();
    }
    catch (Exception ex)
    {
      // On failure the loading panel stays visible and shows the exception message, and polling
      // never starts.
      StatusText.Text = "启动失败";
      LoadingDetail.Text = ex.Message;
    }
  }

  /// <summary>
  /// If the ready file names a live pid, that agent is reused; otherwise an agent executable is
  /// launched. The method then re-reads the file every 250 ms, up to 120 times (30 seconds), until
  /// it names a live process.
  /// </summary>
  private async Task<ShellReady> WaitForAgentAsync()
  {
    var existing = TryReadReady();
    if (existing is null || !IsProcessAlive(existing.Pid))
    {
      // RemoteRepair.exe is one of the candidates, so comparing full paths case-insensitively
      // keeps the shell from launching itself.
      var currentProcessPath = Path.GetFullPath(Environment.ProcessPath ?? string.Empty);
      var candidates = new[] { Path.Combine(AppContext.BaseDirectory, "RemoteRepairAgent.exe"), Path.Combine(AppContext.BaseDirectory, "RemoteRepair.exe") };
      // RemoteRepairAgent.exe is preferred because it is listed first. If no candidate qualifies,
      // the error names that first candidate.
      var agentPath = candidates.Where(File.Exists).FirstOrDefault(path => !string.Equals(Path.GetFullPath(path), currentProcessPath, StringComparison.OrdinalIgnoreCase)) ?? throw new FileNotFoundException("找不到 RemoteRepairAgent.exe，请把完整客户端目录解压后再运行。", candidates[0]);
      Directory.CreateDirectory(Path.GetDirectoryName(readyPath)!);
      // Deleting the old ready file means the wait loop sees what the newly started agent writes;
      // a failed delete is ignored.
      try { File.Delete(readyPath); } catch { }
      // readyPath is wrapped in quotes so a profile path containing spaces stays a single
      // argument.
      agentProcess = Process.Start(new ProcessStartInfo
      {
        FileName = agentPath,
        Arguments = "--no-open --shell-ready \"" + readyPath + "\"",
        WorkingDirectory = AppContext.BaseDirectory,
        UseShellExecute = false,
        CreateNoWindow = true,
        WindowStyle = ProcessWindowStyle.Hidden
      });
    }
    // In the reuse case the first pass usually succeeds at once, because the file was already read
    // with a live pid.
    for (var attempt = 0; attempt < 120; attempt++)
    {
      var value = TryReadReady();
      if (value is not null && IsProcessAlive(value.Pid))
        return value;
      LoadingDetail.Text = $"等待本地 Agent 就绪… {attempt + 1}/120";
      await Task.Delay(250, lifetime.Token);
    }
    throw new TimeoutException("本地 Agent 在 30 秒内没有就绪。请查看 RemoteRepair\\agent.log。");
  }

  /// <summary>
  /// Returns null for a missing, locked, partly written or malformed file, so the wait loop just
  /// tries again. Property names match case-insensitively.
  /// </summary>
  private ShellReady? TryReadReady()
  {
    try
    {
      if (!File.Exists(readyPath)) return null;
      using var stream = File.OpenRead(readyPath);
      return JsonSerializer.Deserialize<ShellReady>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }
    catch { return null; }
  }

  /// <summary>
  /// Any failure, such as an unknown pid making GetProcessById throw, counts as not alive.
  /// </summary>
  private static bool IsProcessAlive(int pid)
  {
    try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
    catch { return false; }
  }

  /// <summary>
  /// An async void handler is acceptable here because RefreshStateAsync catches its own exceptions.
  /// </summary>
  private async void PollTimer_Tick(object? sender, EventArgs e) => await RefreshStateAsync();

  /// <summary>
  /// Skips the call if a refresh is already running or the agent is not yet known. The flag is
  /// always reset in finally.
  /// </summary>
  private async Task RefreshStateAsync()
  {
    if (polling || ready is null) return;
    polling = true;
    try
    {
      using var response = await http.GetAsync("/api/state", lifetime.Token);
      using var stream = await response.Content.ReadAsStreamAsync(lifetime.Token);
      // The body is parsed before the status is checked so an error response's "error" property
      // can be shown. A body that is not JSON throws here, and its message is displayed instead.
      using var document = await JsonDocument.ParseAsync(stream, cancellationToken: lifetime.Token);
      if (!response.IsSuccessStatusCode)
        throw new InvalidOperationException(GetString(document.RootElement, "error") ?? "读取客户端状态失败");
      RenderState(document.RootElement);
    }
    catch (OperationCanceledException) { }
    catch (Exception ex)
    {
      StatusText.Text = "正在等待本地安全通道";
      MessageText.Text = ex.Message;
    }
    finally { polling = false; }
  }

  /// <summary>
  /// Only the phase "ready" counts as not connected. Every other value, including "ended" and
  /// unknown phases, shows the status panel.
  /// </summary>
  private void RenderState(JsonElement state)
  {
    var phase = GetString(state, "phase") ?? "ready";
    currentPhase = phase;
    var connected = !string.Equals(phase, "ready", StringComparison.OrdinalIgnoreCase);
    ConnectPanel.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
    StatusPanel.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
    StatusText.Text = "本地安全通道已就绪 · v" + (GetString(state, "version") ?? ready?.Version ?? "");
    PhaseText.Text = PhaseLabel(phase);
    MessageText.Text = GetString(state, "message") ?? "";
    var sessionShortId = GetString(state, "sessionShortId");
    SessionText.Text = string.IsNullOrWhiteSpace(sessionShortId) ? "尚未建立会话" : "会话 " + sessionShortId;
    var expiresAt = GetString(state, "expiresAt");
    ExpiresText.Text = FormatExpiry(expiresAt, sessionShortId);
    ServerText.Text = (GetString(state, "server") ?? "").Replace("https://", "").Replace("http://", "");
    var transport = GetObject(state, "transport");
    var tailscale = GetObject(transport, "tailscale");
    var openSsh = GetObject(transport, "openSsh");
    var nativeBootstrap = GetObject(state, "nativeBootstrap");
    // Prefers transport.tailscale.ip4 and falls back to nativeBootstrap.tailscaleIp4; any
    // non-empty IP counts as Tailscale ready.
    var tailscaleIp = GetString(tailscale, "ip4") ?? GetString(nativeBootstrap, "tailscaleIp4") ?? "";
    var tailscaleReady = !string.IsNullOrWhiteSpace(tailscaleIp);
    // Only a JSON true counts; a string "true" or a missing property leaves SSH not ready.
    var sshReady = GetBool(openSsh, "serverRunning") || GetBool(nativeBootstrap, "sshdRunning");
    TransportText.Text = tailscaleReady && sshReady ? $"本机已准备：Tailscale + OpenSSH（{tailscaleIp}）" :
                         tailscaleReady ? $"本机 Tailscale 已连接 · OpenSSH 准备中（{tailscaleIp}）" :
                         sshReady ? "本机 OpenSSH 已启动 · 等待 Tailscale" :
                         "网页安全中继已可用 · 高速通道可选";
    RenderBootstrap(nativeBootstrap, transport, phase, tailscaleIp, tailscaleReady, sshReady);

    RenderCode(state, phase);
    RenderApproval(GetObject(state, "pendingApproval"));
    RenderActivity(state, phase);
    RenderMessages(state);
    RenderTaskAndLogs(state);

    DisconnectButton.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
    ReconnectButton.Visibility = string.Equals(phase, "ended", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
    DisconnectButton.Content = string.Equals(phase, "ended", StringComparison.OrdinalIgnoreCase) ? "关闭程序" : "断开并退出";
    // The reconnect label depends on whether the agent's message contains "过期".
    ReconnectButton.Content = (GetString(state, "message") ?? "").Contains("过期", StringComparison.Ordinal) ? "刷新授权码" : "重新生成授权码";
    var pendingUpdate = GetObject(state, "updateAvailable");
    // The update panel appears only when updateAvailable is a JSON object; a missing size shows as
    // "0 B".
    UpdatePanel.Visibility = pendingUpdate.ValueKind == JsonValueKind.Object ? Visibility.Visible : Visibility.Collapsed;
    if (pendingUpdate.ValueKind == JsonValueKind.Object)
    {
      UpdateTitle.Text = "发现新版 v" + GetString(pendingUpdate, "version");
      UpdateDetail.Text = FormatBytes(GetLong(pendingUpdate, "size")) + " · 请先断开当前会话再更新";
    }
  }

  private void RenderCode(JsonElement state, string phase)
  {
    var code = GetString(state, "connectionCode") ?? "";
    // An empty or missing connectionCode hides the code panel and disables copying.
    CodePanel.Visibility = string.IsNullOrWhiteSpace(code) ? Visibility.Collapsed : Visibility.Visible;
    CodeText.Text = code;
    CodeTitle.Text = string.Equals(phase, "connecting", StringComparison.OrdinalIgnoreCase) ? "连接码已生成，安全通道正在准备" : "请把本次连接码发给维修人员";
    // If expiresAt does not parse, FormatTime returns "", so the sentence shows with no time.
    CodeExpiry.Text = string.IsNullOrWhiteSpace(code) ? "连接结束后授权凭据立即失效" : "授权码有效至 " + FormatTime(GetString(state, "expiresAt")) + "（生成后 15 分钟内）";
    if (!string.Equals(renderedCode, code, StringComparison.Ordinal))
    {
      renderedCode = code;
      CopyStatus.Text = "";
    }
    CopyButton.IsEnabled = !string.IsNullOrWhiteSpace(code);
  }

  /// <summary>
  /// Failure means the bootstrap state is "failed", or the session ended with a message mentioning
  /// 安全通道 or OpenSSH. The panel is hidden in the "connected" phase. Otherwise it shows only while
  /// preparing, once either transport is ready, or on failure.
  /// </summary>
  private void RenderBootstrap(JsonElement bootstrap, JsonElement transport, string phase, string tailscaleIp, bool tailscaleReady, bool sshReady)
  {
    var bootstrapState = GetString(bootstrap, "state") ?? "idle";
    var baseMessage = GetString(bootstrap, "baseMessage") ?? GetString(bootstrap, "message") ?? "";
    var failed = string.Equals(bootstrapState, "failed", StringComparison.OrdinalIgnoreCase) ||
                 (string.Equals(phase, "ended", StringComparison.OrdinalIgnoreCase) && (baseMessage.Contains("安全通道", StringComparison.OrdinalIgnoreCase) || baseMessage.Contains("OpenSSH", StringComparison.OrdinalIgnoreCase)));
    var visible = !string.Equals(phase, "connected", StringComparison.OrdinalIgnoreCase) &&
                  (string.Equals(bootstrapState, "preparing", StringComparison.OrdinalIgnoreCase) || tailscaleReady || sshReady || failed);
    BootstrapPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    BootstrapMessage.Text = baseMessage;
    TailscaleStatus.Text = tailscaleReady ? "本机已连接 · " + tailscaleIp : bootstrapState == "preparing" ? "正在检测/登录" : "等待检测";
    OpenSshStatus.Text = sshReady ? "本机 sshd 已启动" : baseMessage.Contains("OpenSSH", StringComparison.OrdinalIgnoreCase) ? "Windows 功能安装最多等待 2 分钟，失败自动回退" : "网页中继不依赖此步骤";
    TailscaleBadge.Text = tailscaleReady ? "已就绪" : failed ? "失败" : bootstrapState == "preparing" ? "进行中" : "等待";
    OpenSshBadge.Text = sshReady ? "已就绪" : failed ? "失败" : baseMessage.Contains("OpenSSH", StringComparison.OrdinalIgnoreCase) ? "进行中" : "等待";
    // Each badge uses one brush when ready, another when failed and a third otherwise; readiness
    // wins over failure.
    TailscaleBadge.Foreground = tailscaleReady ? Brush("#176B57") : failed ? Brush("#A62E2E") : Brush("#55706A");
    OpenSshBadge.Foreground = sshReady ? Brush("#176B57") : failed ? Brush("#A62E2E") : Brush("#55706A");
    // Progress is 100 once sshd runs, even without Tailscale, then 55 for Tailscale only, 20 while
    // preparing and 8 otherwise.
    BootstrapProgress.Value = sshReady ? 100 : tailscaleReady ? 55 : bootstrapState == "preparing" ? 20 : 8;
    ReadinessText.Text = failed ? "未完成" : sshReady ? "本机已准备" : "准备中";
  }

  private void RenderApproval(JsonElement pending)
  {
    // An empty JSON object counts as no approval, and the id is cleared so the decision buttons do
    // nothing.
    var hasApproval = pending.ValueKind == JsonValueKind.Object && pending.EnumerateObject().Any();
    ApprovalPanel.Visibility = hasApproval ? Visibility.Visible : Visibility.Collapsed;
    if (!hasApproval) { currentApprovalId = ""; return; }
    currentApprovalId = GetString(pending, "id") ?? "";
    var type = GetString(pending, "type") ?? "";
    var hasFile = !string.IsNullOrWhiteSpace(GetString(pending, "originalName"));
    var installer = string.Equals(type, "software_install", StringComparison.OrdinalIgnoreCase);
    ApprovalTitle.Text = GetString(pending, "title") ?? "需要你的确认";
    // The server's reason wins. Otherwise the text is chosen in order: desktop control, software
    // install, file transfer (an originalName is present), then a generic repair command.
    ApprovalReason.Text = GetString(pending, "reason") ?? (type == "desktop_control" ? "维修人员请求查看完整桌面并操作鼠标、键盘。同意后本窗口仍保持打开，你可以随时断开。" : installer ? "维修人员请求安装下列软件。同意后 Windows 还会显示管理员权限提示。" : hasFile ? "维修人员请求把下列文件传到你的“下载”目录。" : "维修人员请求执行此修复操作。");
    // File requests show name, size and SHA-256; other requests show the command text. Empty
    // details are hidden.
    ApprovalDetails.Text = hasFile ? $"{GetString(pending, "originalName")} · {FormatBytes(GetLong(pending, "size"))}\nSHA-256：{GetString(pending, "sha256")}" : GetString(pending, "command") ?? "";
    ApprovalDetails.Visibility = string.IsNullOrWhiteSpace(ApprovalDetails.Text) ? Visibility.Collapsed : Visibility.Visible;
    ApproveButton.Content = type == "desktop_control" ? "同意远程协助" : installer ? "同意并安装" : hasFile ? "同意接收" : "允许执行";
  }

  private void RenderActivity(JsonElement state, string phase)
  {
    var job = GetObject(state, "currentJob");
    var title = GetString(job, "title");
    var type = GetString(job, "type") ?? "";
    // A job title takes priority. In the approval phase it is prefixed to show that the user's
    // confirmation is awaited.
    if (!string.IsNullOrWhiteSpace(title))
      ActivityTitle.Text = string.Equals(phase, "approval", StringComparison.OrdinalIgnoreCase) ? "等待你确认：" + title : title;
    else
      ActivityTitle.Text = phase == "desktop" ? "远程桌面协助进行中" : phase == "connected" ? "等待维修人员操作" : PhaseLabel(phase);
    // Known job types get fixed descriptions and unknown types a generic one. Without a job title,
    // the state's message or a default sentence is shown.
    ActivityDetail.Text = !string.IsNullOrWhiteSpace(title) ?
      type switch
      {
        "desktop_control" => "维修人员正在请求查看或控制完整桌面。",
        "system_summary" => "正在读取系统、硬件和运行状态。",
        "network_summary" => "正在检查网络适配器、网关、DNS 和公网连通性。",
        "disk_health" => "正在检查磁盘空间和健康状态。",
        "recent_errors" => "正在读取近期 Windows 系统错误记录。",
        "top_processes" => "正在查看 CPU 和内存占用较高的进程。",
        "powershell_custom" => "维修人员正在执行一条电脑命令。",
        "file_download" => "正在准备接收文件：" + (GetString(job, "originalName") ?? "未命名文件") + "。",
        "software_install" => "正在准备安装软件：" + (GetString(job, "originalName") ?? "未命名软件") + "。",
        _ => "维修人员正在处理当前任务。"
      } : GetString(state, "message") ?? "本窗口会持续显示连接状态；任何需要你确认的操作都会先征求同意。";
  }

  private void RenderMessages(JsonElement state)
  {
    // The list is rebuilt on every poll from the last 30 operatorMessages. Blank entries are
    // skipped, and a parsable createdAt adds a local time on a second line.
    OperatorMessages.Clear();
    foreach (var message in GetArray(state, "operatorMessages").TakeLast(30))
    {
      var text = GetString(message, "content") ?? "";
      if (!string.IsNullOrWhiteSpace(text))
      {
        var time = FormatTime(GetString(message, "createdAt"));
        OperatorMessages.Add(string.IsNullOrWhiteSpace(time) ? text : text + "\n" + time);
      }
    }
  }

  private void RenderTaskAndLogs(JsonElement state)
  {
    var task = GetObject(state, "lastTask");
    if (task.ValueKind == JsonValueKind.Object)
    {
      var status = GetString(task, "status") ?? "";
      // Unmapped statuses are shown exactly as received, and a non-empty error is appended after
      // them.
      var statusText = status switch { "completed" => "已完成", "failed" => "失败", "denied" => "已拒绝", _ => status };
      LastTaskText.Text = (GetString(task, "title") ?? "任务") + " · " + statusText + (string.IsNullOrWhiteSpace(GetString(task, "error")) ? "" : " · " + GetString(task, "error"));
    }
    else LastTaskText.Text = "暂时没有任务";

    // Logs are also rebuilt each poll: messages are trimmed and de-duplicated by exact text, and
    // only the first 8 distinct ones in the server's order are kept.
    Logs.Clear();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var item in GetArray(state, "logs"))
    {
      var message = (GetString(item, "message") ?? "").Trim();
      if (string.IsNullOrWhiteSpace(message) || !seen.Add(message)) continue;
      Logs.Add(FormatTime(GetString(item, "time")) + "  " + message);
      if (Logs.Count >= 8) break;
    }
  }

  private async void OnConnectClick(object sender, RoutedEventArgs e)
  {
    // The consent box must be ticked before a code is requested; otherwise only an error text is
    // set.
    if (ConsentCheckBox.IsChecked != true)
    {
      ConnectError.Text = "请先阅读并勾选授权说明";
      return;
    }
    await PostAndRefreshAsync("/api/refresh-code", new { confirmed = true }, ConnectButton, "生成中…", "同意并生成连接码");
  }

  private async void OnReconnectClick(object sender, RoutedEventArgs e)
  {
    // The finally block in PostAndRefreshAsync restores this fixed label after the refresh, so the
    // label RenderState picks returns only on the next poll.
    await PostAndRefreshAsync("/api/connect", new { confirmed = true }, ReconnectButton, "连接中…", "重新生成授权码");
  }

  private void OnCopyClick(object sender, RoutedEventArgs e)
  {
    if (string.IsNullOrWhiteSpace(CodeText.Text)) return;
    // Clipboard access can throw when another process holds the clipboard; that case shows a
    // manual-copy hint.
    try { Clipboard.SetText(CodeText.Text); CopyStatus.Text = "授权码已复制到剪贴板"; }
    catch { CopyStatus.Text = "复制失败，请手动复制授权码"; }
  }

  private async void OnDecisionClick(object sender, RoutedEventArgs e)
  {
    if (string.IsNullOrWhiteSpace(currentApprovalId)) return;
    // Both buttons stay disabled until the post and refresh finish, which prevents a second
    // decision for the same id.
    ApproveButton.IsEnabled = RejectButton.IsEnabled = false;
    try
    {
      // The clicked button decides the answer: ApproveButton sends approved=true, and RejectButton
      // or any other sender sends false.
      await PostAsync("/api/decision", new { id = currentApprovalId, approved = sender == ApproveButton });
      await RefreshStateAsync();
    }
    catch (Exception ex) { MessageText.Text = ex.Message; }
    finally { ApproveButton.IsEnabled = RejectButton.IsEnabled = true; }
  }

  private async void OnUpdateClick(object sender, RoutedEventArgs e)
  {
    // Same rule as the update panel's text: updates are sent only from the "ready" or "ended"
    // phase.
    if (currentPhase != "ready" && currentPhase != "ended")
    {
      MessageText.Text = "请先断开当前会话，再安装客户端更新。";
      return;
    }
    await PostAndRefreshAsync("/api/update", new { confirmed = true }, UpdateButton, "更新中…", "立即更新");
  }

  private async void OnCloseClick(object sender, RoutedEventArgs e) => await DisconnectAndCloseAsync();

  /// <summary>
  /// Polling stops first so no refresh runs during shutdown. The disconnect is best effort, and
  /// allowClose is set before Close so OnClosing lets that call through.
  /// </summary>
  private async Task DisconnectAndCloseAsync()
  {
    if (allowClose || closing) return;
    closing = true;
    pollTimer.Stop();
    try { await PostAsync("/api/disconnect", new { }); } catch { }
    allowClose = true;
    Close();
  }

  /// <summary>
  /// Any failure, including from the update endpoint, appears in ConnectError; the button is
  /// re-enabled and relabelled whatever the outcome.
  /// </summary>
  private async Task PostAndRefreshAsync(string path, object body, Button button, string busyText, string idleText)
  {
    button.IsEnabled = false;
    button.Content = busyText;
    ConnectError.Text = "";
    try { await PostAsync(path, body); await RefreshStateAsync(); }
    catch (Exception ex) { ConnectError.Text = ex.Message; }
    finally { button.IsEnabled = true; button.Content = idleText; }
  }

  private async Task PostAsync(string path, object body)
  {
    using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
    using var response = await http.PostAsync(path, content, lifetime.Token);
    var text = await response.Content.ReadAsStringAsync(lifetime.Token);
    // An empty response body is treated as "{}", so a success with no content passes. A non-JSON
    // body throws even on success.
    using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
    if (!response.IsSuccessStatusCode) throw new InvalidOperationException(GetString(document.RootElement, "error") ?? "操作失败");
  }

  /// <summary>
  /// Unknown phases, including "ready", get the default "准备连接" label.
  /// </summary>
  private static string PhaseLabel(string phase) => phase switch
  {
    "connecting" => "正在生成",
    "waiting" => "等待维修人员连接",
    "connected" => "已安全连接",
    "approval" => "等待你的确认",
    "working" => "正在处理",
    "desktop" => "正在远程协助",
    "reconnecting" => "正在重新连接",
    "updating" => "正在安全更新",
    "ended" => "连接已结束",
    _ => "准备连接"
  };

  /// <summary>
  /// Without a session id the time is the connection code's expiry; with one, it is the repair
  /// authorisation's expiry.
  /// </summary>
  private static string FormatExpiry(string? value, string? sessionId)
  {
    if (string.IsNullOrWhiteSpace(value)) return "临时授权";
    return string.IsNullOrWhiteSpace(sessionId) ? "连接码有效至 " + FormatTime(value) + "（15分钟）" : "本次维修授权至 " + FormatTime(value) + "（最长90分钟）";
  }

  /// <summary>
  /// Null or unparsable input gives "". Otherwise the time is shown in local time; for example,
  /// 08:00:00 UTC on a UTC+8 machine shows as 16:00:00.
  /// </summary>
  private static string FormatTime(string? value)
  {
    if (!DateTimeOffset.TryParse(value, out var time)) return "";
    return time.ToLocalTime().ToString("HH:mm:ss");
  }

  /// <summary>
  /// Below 1024 the value is shown in bytes; for example, 1536 becomes "1.5 KB" and 3145728 becomes
  /// "3.0 MB".
  /// </summary>
  private static string FormatBytes(long value) => value < 1024 ? value + " B" : value < 1024 * 1024 ? (value / 1024.0).ToString("0.0") + " KB" : (value / 1024.0 / 1024.0).ToString("0.0") + " MB";
  private static Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
  /// <summary>
  /// Non-string values return their raw JSON text; for example, the number 42 gives "42". A missing
  /// property or a non-object parent gives null, so lookups on an absent object chain safely.
  /// </summary>
  private static string? GetString(JsonElement value, string property) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property, out var child) ? child.ValueKind == JsonValueKind.String ? child.GetString() : child.ToString() : null;
  private static bool GetBool(JsonElement value, string property) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property, out var child) && child.ValueKind == JsonValueKind.True;
  /// <summary>
  /// Returns 0 when the property is missing or is not an integer that fits in Int64.
  /// </summary>
  private static long GetLong(JsonElement value, string property) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property, out var child) && child.TryGetInt64(out var item) ? item : 0;
  /// <summary>
  /// Returns default(JsonElement), whose kind is Undefined, so the other helpers treat a missing
  /// object as having no properties.
  /// </summary>
  private static JsonElement GetObject(JsonElement value, string property) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property, out var child) && child.ValueKind == JsonValueKind.Object ? child : default;
  private static IEnumerable<JsonElement> GetArray(JsonElement value, string property) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property, out var child) && child.ValueKind == JsonValueKind.Array ? child.EnumerateArray() : [];
  /// <summary>
  /// The first close attempt is cancelled and a disconnect starts. That path calls Close again
  /// after setting allowClose, and this handler then lets it pass.
  /// </summary>
  private void OnClosing(object? sender, CancelEventArgs e)
  {
    if (allowClose) return;
    e.Cancel = true;
    _ = DisconnectAndCloseAsync();
  }

  /// <summary>
  /// Shape of the ready file: Pid drives liveness checks, Url or Port the base address, and Token
  /// the X-Local-Token header.
  /// </summary>
  private sealed record ShellReady(int Pid, string Version, string Url, string Token, int Port);
}
