using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace FendeVio;

public partial class MainWindow : Window
{
	const string Website = "https://brambleworks.example/";
	bool updateBusy;
	bool updateResultRead;
	JsonElement? authProbeForTest;
	bool authScreenActive;
	bool authRedirected;
	CastResumeSession activeCastCheckpoint;
	NativeCastBridge.MediaState lastConfirmedCastMedia;
	bool resumingLostCast;
	CastResumeSession startupCastSession;
	long startupCastRevision;
	DateTimeOffset? startupCastReadyAt;
	DateTimeOffset nextCastRestoreProbe;
	bool restoringCast;
	bool spectrumBusy;
	DateTimeOffset spectrumApplyAt;
	bool eqBusy;
	bool eqPending;
	bool eqWanted;
	JsonElement? classicEqProbe;
	bool classicLibraryOpen;
	bool classicQueueAttached;
	bool classicDrawerOpen;
	bool classicPreviousQueueVisible;
	Panel originalQueueParent;
	int originalQueueIndex;
	Style originalQueueStyle;
	DataTemplate originalQueueTemplate;
	Episode rightClickedEpisode;
	ContextMenu episodeMenu;
	int pendingPlayAttempts;
	double resumeAfterPosition;
	bool serviceSearchSubmitted;
	long serviceSearchRevision;
	DateTimeOffset serviceSearchSubmittedAt;
	bool alertBusy;
	bool alertCatalogComplete;
	int alertChannelCursor;
	int alertFailures;
	DateTimeOffset alertBackoffUntil;
	DateTimeOffset lastAutoTune;
	ListeningAlert visibleAlert;
	ListeningAlertToast alertToast;
	DispatcherTimer catalogTimer;
	bool refreshing;
	bool libraryReady;
	bool libraryClosed;
	bool updatingControls;
	DateTimeOffset liveShowsFetched;
	bool loadingLiveShows;
	bool updatingLiveShows;
	int localBootstrapCount;
	JsonElement? mediaHealthForTest;
	/// <summary>
	/// The globals use ??= so ids and the epoch survive between evaluations. Each media element
	/// gets a stable id from a WeakMap. The epoch rises on every loadstart, so a changed epoch or
	/// node means new media was loaded. The reported element is the playing one, else the first
	/// with readyState above 0, else the first found.
	/// </summary>
	const string mediaHealthScript = "(()=>{const w=window;w.__airwaveMediaEpoch??=0;w.__airwaveMediaIds??=new WeakMap();w.__airwaveMediaNext??=0;\r\nconst media=[...document.querySelectorAll('audio,video')];for(const m of media)if(!w.__airwaveMediaIds.has(m)){w.__airwaveMediaIds.set(m,++w.__airwaveMediaNext);m.addEventListener('loadstart',()=>++w.__airwaveMediaEpoch);}\r\nconst m=media.find(m=>!m.paused&&!m.ended)||media.find(m=>m.readyState>0)||media[0];\r\nreturn {epoch:w.__airwaveMediaEpoch,node:m?w.__airwaveMediaIds.get(m):0,position:m?.currentTime||0,playing:!!m&&!m.paused&&!m.ended,ready:m?.readyState||0,error:m?.error?.code||0,volume:m?.volume??0,muted:m?.muted??false};})()";
	const string StartUrl = "https://www.siriusxm.com/player/show/entity/5d35ec08-9d00-4b9c-b1aa-2d2b70fd278b";
	bool compact;
	long documentNavigationCount;
	long viewSwitchCount;
	long navigationRevision;
	CastDeviceWindow castWindow;
	Task<NativeCastBridge> castStarting;
	bool closingCast;
	bool castCloseReady;
	bool connectingCast;
	CastTarget lastCastTarget;
	bool castDesired;
	PlaybackSelection pendingSelection;
	PlaybackSnapshot nowMedia;
	bool updatingSeek;
	bool draggingSeek;
	double seekWindowStart;
	bool liveActionBusy;
	ResourceDictionary activeSkinResources;
	QueueRow rightClickedQueueRow;
	ContextMenu queueMenu;
	bool? lastCompactActions;
	RecordedSectionMap currentSections;
	bool updatingSections;
	bool sectionFetchBusy;
	DateTimeOffset sectionFetchedAt;
	TrackIdentity liveTrack;
	DateTimeOffset trackFetched;
	double trackTarget;
	bool trackBusy;
	bool updatingUpNext;
	bool draggingQueue;
	bool queueOverlayRequested;
	bool? lastQueueOverlay;
	Point queueDragStart;
	Point libraryDragStart;
	QueueRow queueDragRow;
	Episode libraryDragEpisode;
	ListBoxItem dropCue;
	bool sidebarCollapsed;
	bool windowLayoutEnabled;
	bool windowLayoutReady;
	WindowState lastVisibleWindowState;
	bool applyingWorkspaceLayout;

	[DllImport("user32.dll")]
	static extern bool GetWindowPlacement(nint handle, ref Placement value);
	[DllImport("user32.dll")]
	static extern bool SetWindowPlacement(nint handle, ref Placement value);
	[DllImport("user32.dll")]
	static extern nint MonitorFromWindow(nint handle, uint flags);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern bool GetMonitorInfo(nint monitor, ref MonitorData info);
	[DllImport("user32.dll")]
	static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorCallback callback, nint parameter);
	[DllImport("user32.dll")]
	static extern uint GetDpiForWindow(nint handle);
	[DllImport("shcore.dll")]
	static extern int GetDpiForMonitor(nint monitor, int kind, out uint x, out uint y);

	/// <summary>
	/// Builds the source of a script module whose exports wrap the four page functions named by the
	/// arguments, which are inserted verbatim as identifiers. Each export returns null when its
	/// function is missing, so callers must handle null as well as empty results.
	/// </summary>
	static string BuildAlertAdapter(string peek, string live, string sportEvent, string sportScores) =>
		$"\r\n" +
		$"export const __airwaveAlertChannels=async(id)=>{{\r\n" +
		$"  if(typeof {peek}!=='function')return null;\r\n" +
		$"  const r=await {peek}({{entityId:id,entitled:true,size:40}});\r\n" +
		$"  const previous=r?.previous||[],next=r?.next||[];\r\n" +
		$"  return {{Rows:[...previous,...(r?.current?[r.current]:[]),...next].map(x=>({{Id:x.entity?.id||'',Name:x.entity?.texts?.title?.default||'',Type:x.entity?.type||''}})),Next:next.at(-1)?.entity?.id||'',Previous:previous[0]?.entity?.id||''}};\r\n" +
		$"}};\r\n" +
		$"export const __airwaveCategoryChannels=async(id)=>{{\r\n" +
		$"  if(typeof {peek}!=='function')return null;\r\n" +
		$"  const r=await {peek}({{entityId:id,entitled:true,size:40}});const previous=r?.previous||[],next=r?.next||[];\r\n" +
		$"  const label=x=>typeof x==='string'?x:x?.name||x?.label||'';\r\n" +
		$"  const linear=rows=>rows.filter(x=>x.entity?.type==='channel-linear');\r\n" +
		$"  const artwork=x=>{{const images=x.entity?.images;const square=images?.tile?.aspect_1x1;const logo=images?.logo?.aspect_5x4;const asset=square?.preferred||square?.default||logo?.preferred||logo?.default;const url=asset?.url||'';if(/^https:\\/\\//i.test(url))return url;if(!/^aem\\/[a-zA-Z0-9_./-]+$/.test(url))return '';const height=square?160:128;return 'https://imgsrv-sxm-prod-device.streaming.siriusxm.com/'+btoa(JSON.stringify({{key:url,edits:[{{resize:{{width:160,height}} }},{{format:{{type:'png'}} }}]}}));}};\r\n" +
		$"  return {{Rows:[...previous,...(r?.current?[r.current]:[]),...next].map(x=>({{Id:x.entity?.id||'',Name:x.entity?.texts?.title?.default||'',Type:x.entity?.type||'',Genre:[label(x.decorations?.genre),label(x.decorations?.stationCategory),label(x.decorations?.leagueName)].filter(Boolean).join(' '),Description:x.entity?.texts?.description?.default||'',Image:artwork(x),Number:x.decorations?.channelNumber||x.decorations?.channelNumberCanonical||null}})),Next:linear(next).at(-1)?.entity?.id||'',Previous:linear(previous)[0]?.entity?.id||''}};\r\n" +
		$"}};\r\n" +
		$"export const __airwaveNowTrack=async(argument)=>{{\r\n" +
		$"  if(typeof {live}!=='function')return null;\r\n" +
		$"  const {{id,timestamp:seconds}}=JSON.parse(argument),at=seconds*1000;\r\n" +
		$"  const r=await {live}({{channelId:id,startTimestamp:new Date(at-900000).toISOString(),endTimestamp:new Date(at+120000).toISOString()}});\r\n" +
		$"  const time=x=>Date.parse(x.timestamp||x.startTimestamp||'');\r\n" +
		$"  const items=(r?.items||[]).filter(x=>Number.isFinite(time(x))).sort((a,b)=>time(a)-time(b));\r\n" +
		$"  const cut=items.filter(x=>time(x)<=at).at(-1),flags=cut?.cutFlags||[];\r\n" +
		$"  const valid=cut&&!flags.includes('AD')&&!flags.includes('INTERSTITIAL');\r\n" +
		$"  return {{ChannelId:id,Title:valid?cut.name||'':'',Artist:valid?cut.artistName||cut.artist?.name||'':'',Start:cut?time(cut)/1000:0}};\r\n" +
		$"}};\r\n" +
		$"export const __airwaveAlertChannel=async(id)=>{{\r\n" +
		$"  if(typeof {live}!=='function')return null;\r\n" +
		$"  const now=Date.now(),r=await {live}({{channelId:id,startTimestamp:new Date(now-900000).toISOString(),endTimestamp:new Date(now+1000).toISOString()}});\r\n" +
		$"  const at=x=>Date.parse(x.timestamp||x.startTimestamp||'');\r\n" +
		$"  const items=(r?.items||[]).filter(x=>Number.isFinite(at(x))&&at(x)<=now).sort((a,b)=>at(a)-at(b));const cut=items.at(-1);\r\n" +
		$"  const artist=cut?.artistName||cut?.artist?.name||'',flags=cut?.cutFlags||[];\r\n" +
		$"  const music=cut?.id&&cut?.name&&artist&&!flags.includes('AD')&&!flags.includes('INTERSTITIAL')?[{{ChannelId:id,Channel:'',Title:cut.name,Artist:artist,AiringId:cut.id,Start:at(cut)/1000}}]:[];\r\n" +
		$"  const events=(r?.episodes||[]).filter(e=>e.eventId&&Date.parse(e.startTimestamp)<=now&&Date.parse(e.startTimestamp)+(e.duration||0)>now).map(e=>({{EventId:e.eventId,ChannelId:id,Name:e.name||e.showName||''}}));\r\n" +
		$"  return {{Music:music,Events:events}};\r\n" +
		$"}};\r\n" +
		$"export const __airwaveAlertScores=async(id)=>{{\r\n" +
		$"  if(typeof {sportEvent}!=='function'||typeof {sportScores}!=='function')return null;\r\n" +
		$"  const [event,data]=await Promise.all([{sportEvent}({{eventId:id}}),{sportScores}({{eventId:id}})]);\r\n" +
		$"  const team=x=>typeof x==='string'?x:x?.displayName||x?.name||x?.teamName||x?.shortName||'';\r\n" +
		$"  const home=team(event?.homeTeam||event?.home||event?.teams?.home),away=team(event?.awayTeam||event?.away||event?.teams?.away);\r\n" +
		$"  const score=(data?.scores||[]).filter(s=>Number.isFinite(Date.parse(s.timestamp))).sort((a,b)=>Date.parse(a.timestamp)-Date.parse(b.timestamp)).at(-1);\r\n" +
		$"  return {{EventId:id,ChannelId:'',Channel:'',Home:home,Away:away,HomeScore:home&&away&&Number.isFinite(score?.homeScore)?score.homeScore:null,AwayScore:home&&away&&Number.isFinite(score?.awayScore)?score.awayScore:null,State:String(event?.state||event?.status?.name||event?.status?.type||event?.status||'').toUpperCase(),PlayType:String(score?.playType?.name||score?.playType||score?.type||'').toUpperCase(),PlayId:score?.id||'',Timestamp:Date.parse(score?.timestamp||'')/1000||0}};\r\n" +
		$"}};";

	/// <summary>
	/// ToString(3) gives three parts, such as 1.4.2, so the parsed value has Revision -1 like
	/// release versions and compares equal to them.
	/// </summary>
	static string AppVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

	void WebsiteClick(object sender, RoutedEventArgs e) => OpenExternal(Website);
	/// <summary>
	/// Modal dialog that shares the window's brushes and resources.
	/// </summary>
	void AboutClick(object sender, RoutedEventArgs e)
	{
		var dialog = new Window { Owner = this, Title = "About Bramble Works Airwave", Width = 470, Height = 370, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background, Foreground = Foreground };
		// Merging the window's resources lets the SkinBodyFont reference resolve inside the
		// dialog. SetResourceReference keeps it following skin changes.
		dialog.Resources.MergedDictionaries.Add(Resources);
		dialog.SetResourceReference(FontFamilyProperty, "SkinBodyFont");
		var stack = new StackPanel { Margin = new Thickness(26) };
		stack.Children.Add(new TextBlock { Text = "Bramble Works Airwave", FontSize = 24, FontWeight = FontWeights.SemiBold });
		stack.Children.Add(new TextBlock { Text = "Version " + AppVersion + " · Windows x64", Margin = new Thickness(0, 8, 0, 18) });
		stack.Children.Add(new TextBlock { Text = "© 2026 Bramble Works Inc.\nDesigned and developed by Bramble Works.", TextWrapping = TextWrapping.Wrap });
		var link = new Button { Content = "brambleworks.example · Bramble Works", Margin = new Thickness(0, 16, 0, 8) };
		link.Click += WebsiteClick;
		stack.Children.Add(link);
		var checkButton = new Button { Content = "Update Airwave" };
		checkButton.Click += CheckUpdatesClick;
		stack.Children.Add(checkButton);
		stack.Children.Add(new TextBlock { Text = "Checks for a new version, saves your place, then updates and reopens Airwave automatically.", TextWrapping = TextWrapping.Wrap, FontSize = 11 });
		stack.Children.Add(new TextBlock { Text = "Independent SiriusXM companion. A SiriusXM subscription and internet access are required. SiriusXM owns its trademarks, programming and player. Listening history and playlists are stored on this PC.", TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 16, 0, 0) });
		dialog.Content = stack;
		dialog.ShowDialog();
	}
	/// <summary>
	/// Accepts only an HTTPS installer on the default port of the fixed host, under
	/// /downloads/airwave/ and ending in -Setup.exe, with no user info, query or fragment. Size
	/// must be 1,000,000 to 314,572,800 bytes (300 × 1024 × 1024). The hash must be 64 hex
	/// characters, the length of a SHA-256 digest.
	/// </summary>
	internal static bool ValidPackage(string url, string hash, long size)
	{
		return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "brambleworks.example" && uri.IsDefaultPort &&
		uri.UserInfo == "" && uri.Query == "" && uri.Fragment == "" &&
		uri.AbsolutePath.StartsWith("/downloads/airwave/", StringComparison.Ordinal) && uri.AbsolutePath.EndsWith("-Setup.exe", StringComparison.Ordinal) &&
		size >= 1_000_000 && size <= 314_572_800 && hash != null && hash.Length == 64 && hash.All(Uri.IsHexDigit);
	}
	/// <summary>
	/// Returns the update outcome once per run. Any bad argument, path, size or JSON yields null
	/// instead of a message.
	/// </summary>
	string UpdateResultMessage()
	{
		if (updateResultRead) return null;
		// Set before reading, so a failed read is not retried.
		updateResultRead = true;
		try
		{
			var arguments = Environment.GetCommandLineArgs();
			var index = Array.IndexOf(arguments, "--update-result");
			if (index < 0 || index + 1 >= arguments.Length) return null;
			var resultPath = Path.GetFullPath(arguments[index + 1]);
			// The trailing separator stops a sibling folder such as UpdatesOld from passing the
			// prefix test.
			var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendeVio", "Updates") + Path.DirectorySeparatorChar;
			if (!resultPath.StartsWith(expected, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(resultPath) != "result.json" || new FileInfo(resultPath).Length > 4096) return null;
			using var result = JsonDocument.Parse(File.ReadAllText(resultPath));
			return result.RootElement.GetProperty("success").GetBoolean()
				? "Airwave updated to " + AppVersion + ". Your listening library is ready."
				: "The update did not finish. Airwave reopened; use About to check the version or retry.";
		}
		catch { return null; }
	}
	/// <summary>
	/// Throws InvalidDataException when the release information is unusable. A bad delta does not
	/// fail the release; it is only dropped.
	/// </summary>
	internal static ReleaseInfo ParseRelease(string json, Version current)
	{
		var release = JsonSerializer.Deserialize<ReleaseInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Empty release information.");
		if (!Version.TryParse(release.Version, out var next) || next.Build < 0 || next.Revision != -1) throw new InvalidDataException("Invalid release version.");
		// A version that is not newer returns without checking installer fields, and callers treat
		// it as up to date.
		if (next <= current) return release;
		if (!Uri.TryCreate(release.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "brambleworks.example" || !uri.IsDefaultPort || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" || !uri.AbsolutePath.StartsWith("/downloads/airwave/", StringComparison.Ordinal) || !uri.AbsolutePath.EndsWith("-Setup.exe", StringComparison.Ordinal)) throw new InvalidDataException("Unexpected installer location.");
		if (release.Size < 1_000_000 || release.Size > 314_572_800 || release.Sha256 == null || release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid installer integrity information.");
		// A delta must start from a three-part version older than the new one and pass
		// ValidPackage, otherwise it is set to null.
		if (release.Delta is { } delta)
			if (!Version.TryParse(delta.FromVersion, out var from) || from.Build < 0 || from.Revision != -1 || from >= next || !ValidPackage(delta.Url, delta.Sha256, delta.Size)) release = release with { Delta = null };
		return release;
	}

	// Reads what the page shows into a SignInEvidence: the Login page, a sign-in prompt, an account control,
	// the player's own content, a session-expired message and the Welcome page.
	async Task<bool> CheckAuthenticationAsync()
	{
		// Without a WebView the previous answer stands.
		if (Player.CoreWebView2 is null) return authScreenActive;
		try
		{
			// Built on first use and cached in the field.
			if (authenticationScript.Length == 0) authenticationScript = """
(()=>{const path=location.pathname,text=(document.body?.innerText||'').slice(0,20000);
const controls=[...document.querySelectorAll('a,button')].map(b=>((b.getAttribute('aria-label')||'')+' '+(b.textContent||'')).trim());
return {LoginPage:/\/login\b/i.test(path)||!!document.querySelector('input[type=password]'),
SignInPrompt:controls.some(t=>/^(sign in|log in)\b/i.test(t)),
Account:controls.some(t=>/\b(my account|account settings|profile|sign out|log out)\b/i.test(t)),
PlayerContent:!!document.querySelector('main [data-qa],footer button'),
SessionExpired:/session (has )?expired|you have been signed out/i.test(text),
WelcomePage:/\/welcome\b/i.test(path)};})()
""";
			authProbeForTest = await EvaluatePlaybackAsync(authenticationScript);
			// The gate accumulates readings; ShowSignIn below is its verdict, not this single
			// reading.
			if (JsonSerializer.Deserialize<SignInEvidence>(authProbeForTest.Value) is { } reading) signInGate.Observe(reading);
		}
		catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or JsonException or COMException) { return authScreenActive; }
		// Only the listed exception types keep the old state; other exceptions propagate to the
		// caller.
		ShowSignInScreen(signInGate.ShowSignIn);
		return authScreenActive;
	}
	void ShowSignInScreen(bool active)
	{
		// Repeated probes with the same verdict must not redo the layout.
		if (active == authScreenActive) return;
		authScreenActive = active;
		PlayerNotice.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
		ConfigureResponsiveLayout();
		if (active) return;
		ApplyWorkspaceLayout();
		// The classic presentation is restored only for the retro skin while the library is
		// closed.
		SetClassicPresentation(currentSkin.Id == "retro" && !classicLibraryOpen);
		ConfigureWorkspaceHeight();
	}
	// While SiriusXM asks for sign-in only its page is shown, with a way back to Airwave.
	void ApplySignInLayout()
	{
		ApplySidebarLayout();
		SetClassicPresentation(false);
		UpdateUpNextLayout();
		Views.SelectedItem = PlayerTab;
		PlayerNoticeTitle.Text = "Sign in to SiriusXM";
		PlayerNoticeMessage.Text = "Sign in below. Your library, playlists and casting return once SiriusXM has signed you in.";
		ConfigureWorkspaceHeight(true);
	}
	// The probe keeps the reading that CheckAuthenticationAsync last took.
	async Task ReadAuthProbeForTestAsync() => await CheckAuthenticationAsync();
	void ShowPlaybackProblem(string title)
	{
		PlayerNoticeTitle.Text = "Playback needs your attention";
		PlayerNoticeMessage.Text = "Airwave could not start " + title + ". Use the SiriusXM player below, or return to Airwave and choose it again.";
		PlayerNotice.Visibility = Visibility.Visible;
		Views.SelectedItem = PlayerTab;
	}
	void ReturnToAirwaveClick(object sender, RoutedEventArgs e)
	{
		// The gate is told only when the sign-in screen was really up. The notice is collapsed
		// either way, which also clears the playback-problem notice that does not set
		// authScreenActive.
		if (authScreenActive) signInGate.ReturnToPlayer();
		ShowSignInScreen(false);
		PlayerNotice.Visibility = Visibility.Collapsed;
		Views.SelectedItem = LibraryTab;
	}
	// Checks for a new version, saves your place, then starts the verified installer, which reopens Airwave
	// with --update-result (read by UpdateResultMessage).
	async void CheckUpdatesClick(object sender, RoutedEventArgs e)
	{
		// Blocks a second click while a check or download is running.
		if (updateBusy) return;
		updateBusy = true;
		try
		{
			// One timeout covers the whole buffered download, not just the check.
			using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
			Status.Text = "Checking for a new version…";
			var current = Version.Parse(AppVersion);
			var release = ParseRelease(await http.GetStringAsync(Website + "downloads/airwave/release.json"), current);
			// ParseRelease returns non-newer releases unchanged, so this is where "up to date" is
			// decided.
			if (!Version.TryParse(release.Version, out var next) || next <= current) { Status.Text = "Airwave " + AppVersion + " is up to date."; return; }
			// The delta applies only when it starts from exactly the running version; otherwise
			// the full installer is used.
			var package = release.Delta is { } delta && Version.TryParse(delta.FromVersion, out var from) && from == current
				? (delta.Url, delta.Sha256, delta.Size) : (release.Url, release.Sha256, release.Size);
			if (!ValidPackage(package.Url, package.Sha256, package.Size)) throw new InvalidDataException("Unexpected installer.");
			var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendeVio", "Updates");
			Directory.CreateDirectory(folder);
			var installer = Path.Combine(folder, Path.GetFileName(new Uri(package.Url).AbsolutePath));
			Status.Text = "Downloading Airwave " + release.Version + "…";
			var bytes = await http.GetByteArrayAsync(package.Url);
			// Length and hash are checked on the bytes in memory before anything is written to
			// disk.
			if (bytes.Length != package.Size || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("The download did not match its integrity information.");
			await File.WriteAllBytesAsync(installer, bytes);
			// The library and layout are saved first because the window closes right after the
			// installer starts.
			WriteLibrary();
			SaveWindowLayout();
			// ArgumentList passes each value as its own argument. An unknown process path becomes
			// an empty --relaunch value.
			var start = new System.Diagnostics.ProcessStartInfo(installer) { UseShellExecute = false };
			start.ArgumentList.Add("--update-result"); start.ArgumentList.Add(Path.Combine(folder, "result.json"));
			start.ArgumentList.Add("--relaunch"); start.ArgumentList.Add(Environment.ProcessPath ?? "");
			System.Diagnostics.Process.Start(start);
			Close();
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or JsonException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
		{
			Status.Text = "Could not update Airwave now. Check your connection and try again from About.";
		}
		finally { updateBusy = false; }
	}
}
