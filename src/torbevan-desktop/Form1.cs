/*
 * Runs a walk-up fingerprint attendance terminal: on load it starts the native scanner library,
 * pulls every stored template from a local HTTP service into memory, and then starts two
 * background loops. One loop checks service health every five seconds. The other polls every half
 * second and, while the flags show the scanner idle, captures a finger, matches it against the
 * cached templates and posts an attendance record. The enrollment button shares the scanner with
 * that loop through one semaphore and the _cancelHardwareScan flag, which the native callback
 * turns into a cancel reply. Log and status updates from worker threads are marshalled back to the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace prilenor
{
    /// <summary>
    /// A single borderless window that holds the scanner session, the template cache, both
    /// background loops and the code-built layout.
    /// </summary>
    public class Form1 : Form
    {
        // Shared lock serializing access to the scanner
        private static readonly SemaphoreSlim _hardwareLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Every request in the form uses a relative api/attendance path, which resolves against
        /// this fixed local base address.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { BaseAddress = new Uri("http://localhost:3000/") };
        /// <summary>
        /// SpeakAsync only queues speech and returns at once, so the worker threads call it without
        /// waiting for playback.
        /// </summary>
        private readonly SpeechSynthesizer _synthesizer = new SpeechSynthesizer();
        /// <summary>
        /// SyncTemplateCache replaces this list as a whole and never edits it. The capture loop
        /// stays idle while it is empty, and MatchAgainstLocalCache reads it by index.
        /// </summary>
        private List<RemoteTemplate> _localCache = new List<RemoteTemplate>();
        
        // WinForms timer for UI updates (safer for WinForms UI interactions)
        private System.Windows.Forms.Timer _clockTimer = null!;
        
        // Kept in a field so the native callback delegate is not garbage collected
        private BiometricSDK.FTR_CB_STATE_CONTROL _cachedCallback = null!;
        
        // Cancellation sources for the background loops
        private CancellationTokenSource _autoLoopCts = null!;
        /// <summary>
        /// Each Start method cancels the current source before it creates a new one, so a restart
        /// leaves only one loop of each kind running.
        /// </summary>
        private CancellationTokenSource _networkLoopCts = null!;
        
        /// <summary>
        /// These flags are written on the UI thread, the pool threads and the capture path, and
        /// together they decide when the polling loop may start a capture. The loop runs only when
        /// _isScanning, _isProcessingFinger, _isWaitingForFinger and _enrollmentInProgress are all
        /// false and _sdkInitialized is true.
        /// </summary>
        private bool _isScanning = false;
        private bool _isProcessingFinger = false;
        private bool _enrollmentInProgress = false;
        private bool _sdkInitialized = false;
        private bool _isWaitingForFinger = false;
        /// <summary>
        /// Volatile because the native callback reads it on whatever thread the library calls from.
        /// When it is true, the callback replies cancel to the operation in progress. It is set by
        /// exit, by closing and briefly by enrollment.
        /// </summary>
        private volatile bool _cancelHardwareScan = false;

        public Form1()
        {
            // Builds the controls in code and hooks Load, so no work touches the scanner until the
            // window is shown.
            InitializeComponent();
        }

        /// <summary>
        /// Startup order: check the library, register the callback, start the clock, initialize the
        /// scanner, sync the cache, then start both loops. As an async void handler it resumes on
        /// the UI thread after each await.
        /// </summary>
        private async void Form1_Load(object? sender, EventArgs e)
        {
            // First check if DLL is loaded
            BiometricSDK.CheckDll();
            
            LogToConsole($"DLL Loaded: {BiometricSDK.IsDllLoaded}", Color.LightGray);
            LogToConsole($"DLL Path: {BiometricSDK.DllPath}", Color.LightGray);
            
            if (!BiometricSDK.IsDllLoaded)
            {
                LogToConsole("❌ FTRAPI.dll not found! Scanner will not work.", Color.Red);
                // Returning here also skips the clock, the cache sync and both loops, so a missing
                // library leaves the window static.
                return;
            }
            
            LogToConsole("Initializing Automated Walk-Up Attendance Framework...", Color.SkyBlue);

            // The delegate is created once and kept in a field. The native side holds only a raw
            // function pointer, so that pointer stays valid only as long as this object is alive.
            _cachedCallback = new BiometricSDK.FTR_CB_STATE_CONTROL(MyBiometricCallback);

            // A WinForms timer raises Tick on the UI thread, so the label can be set directly. The
            // guard covers ticks that arrive while the form is closing.
            _clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _clockTimer.Tick += (s, ev) =>
            {
                if (!IsDisposed && IsHandleCreated)
                {
                    // The 12-hour format gives text such as 02:05:09 PM.
                    lblClock.Text = DateTime.Now.ToString("hh:mm:ss tt");
                }
            };
            _clockTimer.Start();

            // Initialize the scanner if DLL is loaded
            try
            {
                if (BiometricSDK.IsDllLoaded)
                {
                    uint initResult = BiometricSDK.FTRInitialize();

                    // An already-in-use result counts as success, so a library that is already
                    // initialized still lets the terminal run.
                    if (initResult == BiometricSDK.FTR_RETCODE_OK || initResult == BiometricSDK.FTR_RETCODE_ALREADY_IN_USE)
                    {
                        _sdkInitialized = true;
                        // Set frame source
                        uint result = BiometricSDK.FTRSetParam(BiometricSDK.FTR_PARAM_CB_FRAME_SOURCE, (nint)BiometricSDK.FSD_FUTRONIC_USB);
                        // Only this result is logged. The return codes of the later FTRSetParam
                        // calls are ignored.
                        LogToConsole($"Frame source set result: {result}", result == BiometricSDK.FTR_RETCODE_OK ? Color.LightGreen : Color.Red);

                        // SET CALLBACK for finger detection
                        IntPtr callbackPtr = Marshal.GetFunctionPointerForDelegate(_cachedCallback);
                        // This registers MyBiometricCallback, which the library calls during
                        // capture to report touches and to ask whether to continue.
                        BiometricSDK.FTRSetParam(BiometricSDK.FTR_PARAM_CB_CONTROL, callbackPtr);

                        BiometricSDK.FTRSetParam(BiometricSDK.FTR_PARAM_VERSION, (nint)BiometricSDK.FTR_VERSION_CURRENT);
                        // Three models is the enrollment setting. CheckForFingerprint sets one
                        // model before each capture and enrollment sets three again, so each path
                        // sets its own value before it uses the scanner.
                        BiometricSDK.FTRSetParam(BiometricSDK.FTR_PARAM_MAX_MODELS, 3);

                        LogToConsole("✅ Scanner initialized successfully.", Color.LightGreen);
                        
                        // Test scanner after short delay
                        await Task.Delay(500);
                        // A diagnostic step only: it logs the image geometry and changes no state.
                        TestScannerHardware();
                    }
                    else
                    {
                        LogToConsole($"❌ Scanner initialization failed: SDK returned error code {initResult}", Color.Red);
                    }
                }
                else
                {
                    LogToConsole("❌ Cannot initialize scanner - FTRAPI.dll not found.", Color.Red);
                }
            }
            catch (Exception ex)
            {
                LogToConsole($"❌ Scanner initialization error: {ex.Message}", Color.Red);
            }

            // The sync and both loops start even when initialization failed. The capture loop
            // checks _sdkInitialized on every pass, so in that case it just idles.
            await SyncTemplateCache();
            StartNetworkMonitor();
            // This starts the capture loop last, after the cache is filled, so the first pass can
            // already see templates.
            StartAutomatedCaptureEngine();
        }

        /// <summary>
        /// Reads the image width, height and size into locals that start at zero. The return codes
        /// are ignored, so a failed read leaves zero, and zero width or height is reported as no
        /// response.
        /// </summary>
        private void TestScannerHardware()
        {
            try
            {
                uint width = 0, height = 0, dataSize = 0;
                BiometricSDK.FTRGetParam(BiometricSDK.FTR_PARAM_IMAGE_WIDTH, ref width);
                BiometricSDK.FTRGetParam(BiometricSDK.FTR_PARAM_IMAGE_HEIGHT, ref height);
                BiometricSDK.FTRGetParam(BiometricSDK.FTR_PARAM_IMAGE_SIZE, ref dataSize);
                
                if (width > 0 && height > 0)
                {
                    LogToConsole($"Scanner detected: {width}x{height}, {dataSize} bytes", Color.LightGreen);
                }
                else
                {
                    LogToConsole($"Scanner not responding. Width: {width}, Height: {height}", Color.Red);
                }
            }
            catch (Exception ex)
            {
                LogToConsole($"Scanner test error: {ex.Message}", Color.Red);
            }
        }

        /// <summary>
        /// Cancels both loops and raises the cancel flag so that a pending native capture gets a
        /// cancel reply. Close then runs OnFormClosing, which repeats these steps and terminates
        /// the library.
        /// </summary>
        private void btnExit_Click(object? sender, EventArgs e)
        {
            _autoLoopCts?.Cancel();
            _networkLoopCts?.Cancel();
            _cancelHardwareScan = true;
            Close();
        }

        /// <summary>
        /// Can be called from any thread. Messages are dropped while no handle exists or the form
        /// is disposing, and cross-thread calls are posted with BeginInvoke without waiting.
        /// </summary>
        private void LogToConsole(string text, Color color)
        {
            // Prevent accessing disposed controls
            if (this.Disposing || this.IsDisposed)
                return;
                
            // Ensure we have a valid handle
            if (!this.IsHandleCreated)
                return;
            
            // Thread-safe UI invocation
            if (this.InvokeRequired)
            {
                try
                {
                    // This re-enters on the UI thread, where InvokeRequired is false. The catch
                    // covers a handle that is destroyed between the check and the post.
                    this.BeginInvoke(() => LogToConsole(text, color));
                }
                catch { }
                return;
            }
            
            try
            {
                // Moving the caret to the end with an empty selection makes the colour changes
                // below apply only to the appended text.
                rtbConsole.SelectionStart = rtbConsole.TextLength;
                rtbConsole.SelectionLength = 0;
                
                // The timestamp is written in a muted grey and the message in the caller's colour,
                // giving lines such as [14:05:09] followed by the text.
                rtbConsole.SelectionColor = Color.FromArgb(100, 116, 139);
                rtbConsole.AppendText($"[{DateTime.Now:HH:mm:ss}] ");
                
                rtbConsole.SelectionColor = color;
                rtbConsole.AppendText(text + Environment.NewLine);
                rtbConsole.ScrollToCaret();
            }
            catch { }
        }

        /// <summary>
        /// Fetches every stored template as a JSON array of userId and templateBase64. On success
        /// it replaces the cache and marks the hardware badge green. On any failure it logs, and
        /// the old cache and badge stay as they were.
        /// </summary>
        private async Task SyncTemplateCache()
        {
            LogToConsole("Caching employee biometric registers from cloudlink...", Color.Yellow);
            try
            {
                string responseRaw = await _http.GetStringAsync("api/attendance/load-templates");
                // Case-insensitive matching lets either UserId or userId in the JSON fill the
                // lowercase properties.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var templates = System.Text.Json.JsonSerializer.Deserialize<List<RemoteTemplate>>(responseRaw, options);
                
                if (templates != null)
                {
                    // A null result, which comes from a JSON null body, leaves the previous cache
                    // in place.
                    _localCache = templates;
                    LogToConsole($"Synchronized {_localCache.Count} active biometric identities into client RAM.", Color.FromArgb(16, 185, 129));
                    UpdateUI(() => {
                        lblHwText.Text = "SYSTEM AUTOMATED";
                        pnlHwDot.BackColor = Color.FromArgb(16, 185, 129);
                    });
                }
            }
            catch (Exception ex) { LogToConsole("Cache initialization failed: " + ex.Message, Color.Crimson); }
        }

        /// <summary>
        /// Fires on every keystroke once the text has two or more characters. The continuation runs
        /// on the UI thread, so it can fill the combo box directly. If the request or parsing fails
        /// before Clear, the previous list stays.
        /// </summary>
        private async void txtSearch_TextChanged(object? sender, EventArgs e)
        {
            if (txtSearch.Text.Length < 2) return;
            try
            {
                // Id holds the raw JSON text, so the numeric id 42 becomes "42". btnEnroll_Click
                // later int.Parses it, so the service must send id as a JSON number; a JSON string
                // would keep its quotes.
                var rows = System.Text.Json.JsonSerializer.Deserialize<List<JsonElement>>(await _http.GetStringAsync($"api/attendance/search-staff?query={Uri.EscapeDataString(txtSearch.Text)}"));
                cmbStaff.Items.Clear();
                if (rows == null) return;
                foreach (var row in rows)
                {
                    cmbStaff.Items.Add(new DropdownItem { 
                        Id = row.GetProperty("id").GetRawText(), 
                        Name = row.GetProperty("name").GetString() ?? "" 
                    });
                }
                // The first result is selected so that Enroll can be pressed without opening the
                // list.
                if (cmbStaff.Items.Count > 0) cmbStaff.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Runs on a pool thread until the token is cancelled. Each pass allows two seconds for a
        /// health request, then waits five seconds.
        /// </summary>
        private void StartNetworkMonitor()
        {
            _networkLoopCts?.Cancel();
            _networkLoopCts = new CancellationTokenSource();
            var token = _networkLoopCts.Token;
            
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Use timeout and avoid accessing UI if disposed
                        using var cts = new CancellationTokenSource(2000);
                        // The status code is not checked, so any HTTP response, even an error
                        // status, shows the link as active. Only an exception or the two-second
                        // timeout shows it offline.
                        var response = await _http.GetAsync("api/attendance/health-check", cts.Token);
                        
                        UpdateUI(() => {
                            lblNetText.Text = "CLOUDLINK ACTIVE";
                            pnlNetDot.BackColor = Color.FromArgb(56, 189, 248);
                        });
                    }
                    catch
                    {
                        UpdateUI(() => {
                            lblNetText.Text = "CLOUDLINK OFFLINE";
                            pnlNetDot.BackColor = Color.FromArgb(239, 68, 68);
                        });
                    }
                    // Cancelling the token interrupts the delay, and the break ends the loop at
                    // once.
                    try { await Task.Delay(5000, token); } catch { break; }
                }
            }, token);
        }

        /// <summary>
        /// Restarting cancels the previous loop, so after enrollment only the new loop polls.
        /// CheckForFingerprint is awaited inside the loop, so captures never overlap within one
        /// loop.
        /// </summary>
        private void StartAutomatedCaptureEngine()
        {
            _autoLoopCts?.Cancel();
            _autoLoopCts = new CancellationTokenSource();
            var token = _autoLoopCts.Token;
            
            LogToConsole("Scanner polling engine armed. Waiting for user interaction...", Color.SkyBlue);
            
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // The flags and cache are checked before each attempt. While enrollment runs
                    // or a capture is in progress, the loop only sleeps.
                    if (!_enrollmentInProgress && !_isScanning && !_isProcessingFinger && !_isWaitingForFinger && _localCache.Count > 0 && _sdkInitialized)
                    {
                        await CheckForFingerprint(token);
                    }
                    try { await Task.Delay(500, token); } catch { break; }
                }
            }, token);
        }

        /// <summary>
        /// Checks the flags again because they may have changed since the loop read them. It then
        /// takes the scanner semaphore, captures one template, matches it, and clears the flags and
        /// frees the buffer on every path.
        /// </summary>
        private async Task CheckForFingerprint(CancellationToken token)
        {
            if (_isScanning || _isProcessingFinger || _isWaitingForFinger || _enrollmentInProgress)
                return;
                
            // Waits at most 100 ms. If enrollment holds the semaphore, the call returns and the
            // next poll half a second later tries again.
            if (!await _hardwareLock.WaitAsync(100, token)) return;
            
            _isScanning = true;
            _isWaitingForFinger = true;
            // Clears any leftover cancel request so that the callback replies continue during this
            // capture.
            _cancelHardwareScan = false;
            
            IntPtr pTemplateData = IntPtr.Zero;
            bool captureStarted = false;
            
            try
            {
                BiometricSDK.FTRSetParam(BiometricSDK.FTR_PARAM_MAX_MODELS, 1);
                
                uint templateSize = 0;
                // A template size of zero means no buffer can be sized. The early return still
                // runs the finally block, which releases the semaphore.
                BiometricSDK.FTRGetParam(BiometricSDK.FTR_PARAM_MAX_TEMPLATE_SIZE, ref templateSize);
                
                if (templateSize == 0)
                {
                    _isWaitingForFinger = false;
                    _isScanning = false;
                    return;
                }
                
                // captureStarted records that the buffer exists and must be freed in the finally
                // block.
                pTemplateData = Marshal.AllocHGlobal((int)templateSize);
                captureStarted = true;
                
                // dwSize starts as the capacity of the unmanaged buffer that the native call
                // writes into.
                var template = new BiometricSDK.FTR_DATA { dwSize = templateSize, pData = pTemplateData };
                var enrollData = new BiometricSDK.FTR_ENROLL_DATA { dwSize = (uint)Marshal.SizeOf(typeof(BiometricSDK.FTR_ENROLL_DATA)) };

                uint enrollResult = 0;
                bool captureCompleted = false;
                
                // The blocking native call runs on a pool thread. The token only stops it from
                // starting, which raises OperationCanceledException; a running capture can be
                // stopped only by the callback's cancel reply.
                await Task.Run(() =>
                {
                    try
                    {
                        enrollResult = BiometricSDK.FTREnrollX(IntPtr.Zero, BiometricSDK.FTR_PURPOSE_ENROLL, ref template, ref enrollData);
                        captureCompleted = true;
                    }
                    catch { captureCompleted = false; }
                }, token);
                
                // Only process if capture completed successfully and we were actually scanning
                if (captureCompleted && enrollResult == BiometricSDK.FTR_RETCODE_OK && !_cancelHardwareScan && !token.IsCancellationRequested)
                {
                    // Setting processing and clearing waiting here keeps the loop idle during the
                    // network post. Because waiting is now false, the callback's touch log stays
                    // gated by processing.
                    _isProcessingFinger = true;
                    _isWaitingForFinger = false;
                    
                    try
                    {
                        int identifiedUserId = MatchAgainstLocalCache(ref template);
                        
                        // MatchAgainstLocalCache returns -1 for every failure and for no match, so
                        // only a positive id reaches the attendance post.
                        if (identifiedUserId > 0)
                        {
                            await ProcessAttendance(identifiedUserId);
                        }
                        else
                        {
                            LogToConsole(">> No matching fingerprint found.", Color.Orange);
                            _synthesizer.SpeakAsync("Fingerprint not recognized");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogToConsole($"Matching error: {ex.Message}", Color.Red);
                    }
                    finally
                    {
                        _isProcessingFinger = false;
                    }
                }
                else
                {
                    // A failed or cancelled capture just clears the waiting flag. The next poll
                    // tries again after half a second.
                    _isWaitingForFinger = false;
                }
            }
            catch (OperationCanceledException)
            {
                _isWaitingForFinger = false;
            }
            catch (Exception ex)
            {
                LogToConsole($"Scan error: {ex.Message}", Color.Red);
                _isWaitingForFinger = false;
            }
            finally
            {
                // Clean up memory
                try
                {
                    // The buffer is freed only if it was allocated, and the pointer is cleared so
                    // it cannot be freed twice.
                    if (captureStarted && pTemplateData != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pTemplateData);
                        pTemplateData = IntPtr.Zero;
                    }
                }
                catch { }
                
                // Clearing the flag and releasing the semaphore in finally covers every exit path,
                // including the early return and exceptions, so enrollment waiting on the
                // semaphore can go ahead.
                _isScanning = false;
                
                // Release the hardware lock
                try { _hardwareLock.Release(); } catch { }
            }
        }

        /// <summary>
        /// Posts the matched id with the local time in yyyy-MM-dd HH:mm:ss form, without a time
        /// zone. The reply must be a JSON object with action and name, and these are spoken and
        /// shown on the hardware badge.
        /// </summary>
        private async Task ProcessAttendance(int userId)
        {
            try
            {
                LogToConsole($">> User identified! ID: {userId}", Color.LightGreen);
                _synthesizer.SpeakAsync("User identified");
                
                var payload = new { 
                    userId = userId, 
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") 
                };
                var json = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var response = await _http.PostAsync("api/attendance/clock-verified", json);
                
                if (response.IsSuccessStatusCode)
                {
                    var resStr = await response.Content.ReadAsStringAsync();
                    var resObj = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(resStr);
                    // The fallbacks apply only when a value is JSON null. A missing property
                    // throws, and the catch below logs it.
                    string action = resObj.GetProperty("action").GetString() ?? "IN";
                    string name = resObj.GetProperty("name").GetString() ?? "Unknown";
                    
                    LogToConsole($">> {name} Clocked {action} successfully!", Color.FromArgb(16, 185, 129));
                    _synthesizer.SpeakAsync($"{name} clocked {action}");
                    
                    UpdateUI(() => { lblHwText.Text = $"LAST: {name} [{action}]"; });
                }
                else
                {
                    LogToConsole($">> Attendance failed. Server: {response.StatusCode}", Color.Crimson);
                }
            }
            catch (Exception ex) { LogToConsole(">> Attendance error: " + ex.Message, Color.Crimson); }
        }

        /// <summary>
        /// Builds an unmanaged identify array with one record per cached template and asks the
        /// library to find the captured template among them. The matched record's key is decoded
        /// back to a user id. Any failure gives -1, and all unmanaged blocks are freed in finally.
        /// </summary>
        private int MatchAgainstLocalCache(ref BiometricSDK.FTR_DATA capturedTemplate)
        {
            if (_localCache.Count == 0) return -1;
            
            // Set the base template (captured template)
            uint baseSetResult = BiometricSDK.FTRSetBaseTemplate(ref capturedTemplate);
            if (baseSetResult != BiometricSDK.FTR_RETCODE_OK)
            {
                return -1;
            }
            
            // The default false-accept setting is applied before each identification.
            BiometricSDK.FTRSetParam(BiometricSDK.FTR_PARAM_MAX_FAR_REQUESTED, (nint)BiometricSDK.FTR_FARN_DEFAULT);
            
            int count = _localCache.Count;
            int recordSize = Marshal.SizeOf(typeof(BiometricSDK.FTR_IDENTIFY_RECORD));
            
            // One contiguous block holds all records. Record i starts at i × recordSize, so three
            // entries sit at offsets 0, recordSize and 2 × recordSize.
            IntPtr pMembers = Marshal.AllocHGlobal(recordSize * count);
            IntPtr[] pTemplateBinaries = new IntPtr[count];
            IntPtr[] pFTRDATAs = new IntPtr[count];
            
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // Invalid base64 throws here. The finally frees what was already allocated,
                    // because entries not yet filled are still IntPtr.Zero, and
                    // CheckForFingerprint logs the error as a matching error.
                    byte[] binary = Convert.FromBase64String(_localCache[i].templateBase64);
                    pTemplateBinaries[i] = Marshal.AllocHGlobal(binary.Length);
                    Marshal.Copy(binary, 0, pTemplateBinaries[i], binary.Length);
                    
                    var ftrData = new BiometricSDK.FTR_DATA { 
                        dwSize = (uint)binary.Length, 
                        pData = pTemplateBinaries[i] 
                    };
                    
                    pFTRDATAs[i] = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BiometricSDK.FTR_DATA)));
                    // false because the target is fresh memory with no old structure to release.
                    Marshal.StructureToPtr(ftrData, pFTRDATAs[i], false);
                    
                    // The key is the decimal user id in ASCII, padded with zeros to 16 bytes. For
                    // example, 1234 becomes the bytes of "1234" followed by twelve zeros. An int
                    // has at most eleven characters, so Math.Min never cuts one.
                    byte[] keyBytes = new byte[16]; 
                    byte[] userBytes = Encoding.ASCII.GetBytes(_localCache[i].userId.ToString());
                    Array.Copy(userBytes, keyBytes, Math.Min(userBytes.Length, 16));
                    
                    var record = new BiometricSDK.FTR_IDENTIFY_RECORD { 
                        KeyValue = keyBytes, 
                        pData = pFTRDATAs[i] 
                    };
                    IntPtr recordPtr = new IntPtr(pMembers.ToInt64() + (i * recordSize));
                    Marshal.StructureToPtr(record, recordPtr, false);
                }
                
                var array = new BiometricSDK.FTR_IDENTIFY_ARRAY { 
                    TotalNumber = (uint)count, 
                    pMembers = pMembers 
                };
                
                uint nMatched = 0;
                int matchedXRecordSize = Marshal.SizeOf(typeof(BiometricSDK.FTR_MATCHED_X_RECORD));
                // Room for exactly one matched record, which the TotalNumber of 1 below declares
                // to the library.
                IntPtr pMatchedXRecords = Marshal.AllocHGlobal(matchedXRecordSize);
                
                try
                {
                    // Zeroing the buffer means an unfilled key decodes to an empty string, which
                    // fails the parse below.
                    byte[] emptyBuffer = new byte[matchedXRecordSize];
                    Marshal.Copy(emptyBuffer, 0, pMatchedXRecords, matchedXRecordSize);
                    
                    var matchedXArray = new BiometricSDK.FTR_MATCHED_X_ARRAY 
                    { 
                        TotalNumber = 1,
                        pMembers = pMatchedXRecords
                    };
                    
                    // Use FTRIdentifyN for batch matching
                    uint identifyResult = BiometricSDK.FTRIdentifyN(ref array, ref nMatched, ref matchedXArray);
                    
                    if (identifyResult == BiometricSDK.FTR_RETCODE_OK && nMatched > 0)
                    {
                        var matchedRecord = Marshal.PtrToStructure<BiometricSDK.FTR_MATCHED_X_RECORD>(pMatchedXRecords);
                        // Trailing zero bytes are trimmed, so "1234" plus padding gives 1234. A
                        // key that is not numeric, or that is zero or negative, falls through to
                        // -1.
                        string userIdStr = Encoding.ASCII.GetString(matchedRecord.KeyValue).TrimEnd('\0');
                        if (int.TryParse(userIdStr, out int id) && id > 0)
                        {
                            return id;
                        }
                    }
                    return -1;
                }
                finally
                {
                    if (pMatchedXRecords != IntPtr.Zero) Marshal.FreeHGlobal(pMatchedXRecords);
                }
            }
            finally
            {
                // Entries are freed one by one. Zero pointers from a build that stopped early are
                // skipped.
                for (int i = 0; i < count; i++)
                {
                    if (pTemplateBinaries[i] != IntPtr.Zero) Marshal.FreeHGlobal(pTemplateBinaries[i]);
                    if (pFTRDATAs[i] != IntPtr.Zero) Marshal.FreeHGlobal(pFTRDATAs[i]);
                }
                if (pMembers != IntPtr.Zero) Marshal.FreeHGlobal(pMembers);
            }
        }

        /// <summary>
        /// Called by the native library on its own thread during every capture. The touch message
        /// is logged only when both processing and waiting are false, which holds during enrollment
        /// but not during a polled capture. The reply is written on every call.
        /// </summary>
        private void MyBiometricCallback(IntPtr context, uint stateMask, IntPtr pResponse, uint signal, IntPtr pBitmap)
        {
            try
            {
                if ((stateMask & BiometricSDK.FTR_STATE_SIGNAL_PROVIDED) != 0 && signal == BiometricSDK.FTR_SIGNAL_TOUCH_SENSOR)
                {
                    if (!_isProcessingFinger && !_isWaitingForFinger)
                    {
                        LogToConsole(">> Finger detected! Processing...", Color.Yellow);
                    }
                }
                
                // Respond 1 to cancel the ongoing operation, 2 to continue
                if (pResponse != IntPtr.Zero)
                {
                    // Every call reads the flag again, so setting _cancelHardwareScan takes effect
                    // at the library's next callback.
                    Marshal.WriteInt32(pResponse, (int)(_cancelHardwareScan ? BiometricSDK.FTR_CB_RESP_CANCEL : BiometricSDK.FTR_CB_RESP_CONTINUE));
                }
            }
            catch { }
        }

        /// <summary>
        /// Requires a selected profile and refuses to run twice at once. It stops the polling loop,
        /// takes the scanner, captures a template, uploads it as base64, syncs the cache again, and
        /// finally releases the scanner and restarts the loop.
        /// </summary>
        private async void btnEnroll_Click(object? sender, EventArgs e)
        {
            if (cmbStaff.SelectedItem is not DropdownItem sel)
            {
                LogToConsole("Validation Alert: Target a profile match.", Color.Orange);
                return;
            }

            if (_enrollmentInProgress)
            {
                LogToConsole("Enrollment already in progress.", Color.Orange);
                return;
            }

            _enrollmentInProgress = true;
            LogToConsole($"Initializing interactive enrollment for {sel.Name}...", Color.Yellow);
            _synthesizer.SpeakAsync($"Enrolling {sel.Name}");

            // Setting the flag before waiting makes an in-flight polled capture get a cancel
            // reply, so it reaches its finally and releases the semaphore. The wait has no
            // timeout. The flag is cleared afterwards so that enrollment's own callbacks reply
            // continue.
            _autoLoopCts?.Cancel();
            _cancelHardwareScan = true;
            await _hardwareLock.WaitAsync();
            _cancelHardwareScan = false;

            try
            {
                // The native enroll call blocks, so it runs on a pool thread. LogToConsole
                // marshals back to the UI thread, and sel was captured before the switch.
                await Task.Run(async () =>
                {
                    // CONFIGURE READER FOR ENROLLMENT
                    BiometricSDK.FTRSetParam(BiometricSDK.FTR_PARAM_CB_FRAME_SOURCE, (nint)BiometricSDK.FSD_FUTRONIC_USB);
                    
                    // Set callback for enrollment
                    IntPtr enrollCallbackPtr = Marshal.GetFunctionPointerForDelegate(_cachedCallback);
                    BiometricSDK.FTRSetParam(BiometricSDK.FTR_PARAM_CB_CONTROL, enrollCallbackPtr);
                    
                    // Enrollment uses three models, undoing the single-model setting left by the
                    // polling path.
                    BiometricSDK.FTRSetParam(BiometricSDK.FTR_PARAM_MAX_MODELS, 3);
                    BiometricSDK.FTRSetParam(BiometricSDK.FTR_PARAM_VERSION, (nint)BiometricSDK.FTR_VERSION_CURRENT);
                    
                    uint templateSize = 0;
                    BiometricSDK.FTRGetParam(BiometricSDK.FTR_PARAM_MAX_TEMPLATE_SIZE, ref templateSize);
                    IntPtr pTemplateData = Marshal.AllocHGlobal((int)templateSize);
                    
                    var template = new BiometricSDK.FTR_DATA { dwSize = templateSize, pData = pTemplateData };
                    var enrollData = new BiometricSDK.FTR_ENROLL_DATA { dwSize = (uint)Marshal.SizeOf(typeof(BiometricSDK.FTR_ENROLL_DATA)) };

                    try
                    {
                        LogToConsole("Native enrollment processing armed. Awaiting scanner contact...", Color.SkyBlue);
                        _synthesizer.SpeakAsync("Please place your finger on the scanner");
                        
                        uint enrollResult = BiometricSDK.FTREnrollX(IntPtr.Zero, BiometricSDK.FTR_PURPOSE_ENROLL, ref template, ref enrollData);
                        
                        // The cancel check discards an enrollment that was interrupted by exit or
                        // closing.
                        if (enrollResult == BiometricSDK.FTR_RETCODE_OK && !_cancelHardwareScan)
                        {
                            LogToConsole($"Enrollment complete! Quality: {enrollData.dwQuality}/10", Color.LightGreen);
                            _synthesizer.SpeakAsync("Enrollment complete");
                            
                            // The size in the structure after the call is used as the length to
                            // copy out of the native buffer.
                            byte[] binary = new byte[template.dwSize];
                            Marshal.Copy(template.pData, binary, 0, (int)template.dwSize);
                            
                            // int.Parse throws unless Id is plain digits. The outer catch then
                            // logs the error as a fault and nothing is posted.
                            var payload = new { 
                                userId = int.Parse(sel.Id), 
                                templateBase64 = Convert.ToBase64String(binary) 
                            };
                            var json = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                            var response = await _http.PostAsync("api/attendance/save-template", json);
                            
                            if (response.IsSuccessStatusCode)
                            {
                                LogToConsole($"Template updated for {sel.Name}!", Color.FromArgb(16, 185, 129));
                                // Syncing again pulls the new template into memory, so the next
                                // polled capture can match this person.
                                await SyncTemplateCache();
                            }
                            else
                                LogToConsole($"Template save failed: {response.StatusCode}", Color.Crimson);
                        }
                        else
                        {
                            LogToConsole($"Enrollment error: {enrollResult}", Color.Crimson);
                        }
                    }
                    finally
                    {
                        if (pTemplateData != IntPtr.Zero) Marshal.FreeHGlobal(pTemplateData);
                    }
                });
            }
            catch (Exception ex) { LogToConsole("Fault: " + ex.Message, Color.Crimson); }
            finally
            {
                // Runs even after a fault. Restarting the loop creates a new cancellation source,
                // because the old one was cancelled above.
                _enrollmentInProgress = false;
                try { _hardwareLock.Release(); } catch { }
                StartAutomatedCaptureEngine();
            }
        }

        /// <summary>
        /// Applies the same disposal and handle checks as LogToConsole, then runs the action on the
        /// UI thread. Calls from other threads are posted without waiting, and exceptions from the
        /// action are ignored.
        /// </summary>
        private void UpdateUI(Action action)
        {
            // Prevent accessing disposed controls
            if (this.Disposing || this.IsDisposed)
                return;
                
            // Ensure we have a valid handle
            if (!this.IsHandleCreated)
                return;
                
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(action); }
                catch { }
            }
            else
            {
                try { action(); }
                catch { }
            }
        }

        /// <summary>
        /// Stops both loops and the clock and asks any pending capture to cancel. It then
        /// terminates the library only if initialization succeeded. Errors are ignored so that
        /// base.OnFormClosing always runs.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                _autoLoopCts?.Cancel();
                _networkLoopCts?.Cancel();
                _clockTimer?.Stop();
                _cancelHardwareScan = true;
                
                // Properly terminate SDK
                if (_sdkInitialized)
                {
                    BiometricSDK.FTRTerminate();
                }
            }
            catch { }
            
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // Visual Layout Definitions
        private System.Windows.Forms.Panel pnlSidebar, pnlMainWorkspace, pnlFooter;
        private System.Windows.Forms.Label lblBrand, lblSubBrand, lblClock, lblTitle, lblSubtitle, lblSearchTag, lblComboTag, lblFooterText;
        private System.Windows.Forms.TextBox txtSearch;
        private System.Windows.Forms.ComboBox cmbStaff;
        private System.Windows.Forms.Button btnEnroll, btnExit;
        private System.Windows.Forms.RichTextBox rtbConsole;
        private System.Windows.Forms.Panel pnlHwBadge, pnlHwDot, pnlNetBadge, pnlNetDot;
        private System.Windows.Forms.Label lblHwText, lblNetText;
        private System.ComponentModel.IContainer components = null!;

        /// <summary>
        /// Builds the whole layout in code: an 820 by 600 borderless window with a left sidebar, a
        /// bottom footer and a filling workspace, and it wires the Load, search, enroll and exit
        /// handlers. The workspace is added first, so it sits at the front of the z-order and is
        /// docked last, taking only the space the sidebar and footer leave.
        /// </summary>
        private void InitializeComponent()
        {
            pnlSidebar = new Panel(); lblBrand = new Label(); lblSubBrand = new Label(); lblClock = new Label();
            pnlHwBadge = new Panel(); pnlHwDot = new Panel(); lblHwText = new Label();
            pnlNetBadge = new Panel(); pnlNetDot = new Panel(); lblNetText = new Label();
            pnlMainWorkspace = new Panel(); lblTitle = new Label(); lblSubtitle = new Label(); lblSearchTag = new Label(); txtSearch = new TextBox();
            lblComboTag = new Label(); cmbStaff = new ComboBox(); btnEnroll = new Button(); btnExit = new Button(); rtbConsole = new RichTextBox();
            pnlFooter = new Panel(); lblFooterText = new Label();

            pnlSidebar.SuspendLayout(); pnlHwBadge.SuspendLayout(); pnlNetBadge.SuspendLayout(); pnlMainWorkspace.SuspendLayout(); pnlFooter.SuspendLayout();
            SuspendLayout();
            ClientSize = new System.Drawing.Size(820, 600);
            FormBorderStyle = FormBorderStyle.None;
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Gateway Terminal";
            Load += Form1_Load;

            // Sidebar
            pnlSidebar.BackColor = Color.FromArgb(31, 41, 55); pnlSidebar.Dock = DockStyle.Left; pnlSidebar.Size = new System.Drawing.Size(220, 565);
            btnExit.BackColor = Color.FromArgb(239, 68, 68); btnExit.FlatStyle = FlatStyle.Flat; btnExit.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold); btnExit.ForeColor = Color.White; btnExit.FlatAppearance.BorderSize = 0; btnExit.Location = new System.Drawing.Point(16, 510); btnExit.Size = new System.Drawing.Size(190, 35); btnExit.Text = "✕ Close Terminal"; btnExit.Click += btnExit_Click;
            lblBrand.AutoSize = true; lblBrand.Font = new System.Drawing.Font("Segoe UI", 22F, System.Drawing.FontStyle.Bold); lblBrand.ForeColor = Color.FromArgb(56, 189, 248); lblBrand.Location = new System.Drawing.Point(16, 25); lblBrand.Text = "TorbeVan";
            lblSubBrand.AutoSize = true; lblSubBrand.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold); lblSubBrand.ForeColor = Color.FromArgb(156, 163, 175); lblSubBrand.Location = new System.Drawing.Point(20, 66); lblSubBrand.Text = "BIOMETRIC SUITE v1.0";
            lblClock.AutoSize = true; lblClock.Font = new System.Drawing.Font("Consolas", 18F, System.Drawing.FontStyle.Bold); lblClock.ForeColor = Color.White; lblClock.Location = new System.Drawing.Point(16, 120); lblClock.Text = "00:00:00 AM";
            pnlHwBadge.BackColor = Color.FromArgb(17, 24, 39); pnlHwBadge.Location = new System.Drawing.Point(15, 200); pnlHwBadge.Size = new System.Drawing.Size(190, 45);
            pnlHwDot.BackColor = Color.FromArgb(239, 68, 68); pnlHwDot.Location = new System.Drawing.Point(12, 16); pnlHwDot.Size = new System.Drawing.Size(12, 12);
            lblHwText.AutoSize = true; lblHwText.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold); lblHwText.ForeColor = Color.White; lblHwText.Location = new System.Drawing.Point(32, 14); lblHwText.Text = "SCANNER OFFLINE";
            pnlHwBadge.Controls.Add(pnlHwDot); pnlHwBadge.Controls.Add(lblHwText);
            pnlNetBadge.BackColor = Color.FromArgb(17, 24, 39); pnlNetBadge.Location = new System.Drawing.Point(15, 260); pnlNetBadge.Size = new System.Drawing.Size(190, 45);
            pnlNetDot.BackColor = Color.FromArgb(239, 68, 68); pnlNetDot.Location = new System.Drawing.Point(12, 16); pnlNetDot.Size = new System.Drawing.Size(12, 12);
            lblNetText.AutoSize = true; lblNetText.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold); lblNetText.ForeColor = Color.White; lblNetText.Location = new System.Drawing.Point(32, 14); lblNetText.Text = "CLOUDLINK OFFLINE";
            pnlNetBadge.Controls.Add(pnlNetDot); pnlNetBadge.Controls.Add(lblNetText);
            pnlSidebar.Controls.Add(lblBrand); pnlSidebar.Controls.Add(lblSubBrand); pnlSidebar.Controls.Add(lblClock); pnlSidebar.Controls.Add(pnlHwBadge); pnlSidebar.Controls.Add(pnlNetBadge); pnlSidebar.Controls.Add(btnExit);

            // Workspace
            pnlMainWorkspace.BackColor = Color.FromArgb(17, 24, 39); pnlMainWorkspace.Dock = DockStyle.Fill; pnlMainWorkspace.Size = new System.Drawing.Size(600, 565);
            lblTitle.AutoSize = true; lblTitle.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold); lblTitle.ForeColor = Color.White; lblTitle.Location = new System.Drawing.Point(30, 25); lblTitle.Text = "Biometric Gateway Terminal";
            lblSubtitle.AutoSize = true; lblSubtitle.Font = new System.Drawing.Font("Segoe UI", 9.5F); lblSubtitle.ForeColor = Color.FromArgb(156, 163, 175); lblSubtitle.Location = new System.Drawing.Point(32, 60); lblSubtitle.Text = "Automated Walk-Up Identification Mode Enabled.";
            lblSearchTag.AutoSize = true; lblSearchTag.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold); lblSearchTag.ForeColor = Color.FromArgb(56, 189, 248); lblSearchTag.Location = new System.Drawing.Point(32, 100); lblSearchTag.Text = "🔍 ADMINISTRATIVE REGISTRATION SEARCH:";
            txtSearch.BackColor = Color.FromArgb(31, 41, 55); txtSearch.BorderStyle = BorderStyle.FixedSingle; txtSearch.Font = new System.Drawing.Font("Segoe UI", 11F); txtSearch.ForeColor = Color.White; txtSearch.Location = new System.Drawing.Point(32, 122); txtSearch.Size = new System.Drawing.Size(250, 27); txtSearch.TextChanged += txtSearch_TextChanged;
            lblComboTag.AutoSize = true; lblComboTag.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold); lblComboTag.ForeColor = Color.FromArgb(156, 163, 175); lblComboTag.Location = new System.Drawing.Point(310, 100); lblComboTag.Text = "👤 TARGET BIOMETRIC PROFILE MATCH:";
            cmbStaff.BackColor = Color.FromArgb(31, 41, 55); cmbStaff.DropDownStyle = ComboBoxStyle.DropDownList; cmbStaff.FlatStyle = FlatStyle.Flat; cmbStaff.Font = new System.Drawing.Font("Segoe UI", 11F); cmbStaff.ForeColor = Color.White; cmbStaff.Location = new System.Drawing.Point(310, 122); cmbStaff.Size = new System.Drawing.Size(255, 27);
            btnEnroll.FlatStyle = FlatStyle.Flat; btnEnroll.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold); btnEnroll.ForeColor = Color.FromArgb(56, 189, 248); btnEnroll.FlatAppearance.BorderColor = Color.FromArgb(75, 85, 99); btnEnroll.Location = new System.Drawing.Point(32, 170); btnEnroll.Size = new System.Drawing.Size(535, 40); btnEnroll.Text = "➕ Enrol Selected Staff Member Fingerprint Layout"; btnEnroll.Click += btnEnroll_Click;
            rtbConsole.BackColor = Color.FromArgb(15, 23, 42); rtbConsole.BorderStyle = BorderStyle.None; rtbConsole.Font = new System.Drawing.Font("Consolas", 10F, System.Drawing.FontStyle.Bold); rtbConsole.ForeColor = Color.FromArgb(148, 163, 184); rtbConsole.Location = new System.Drawing.Point(32, 230); rtbConsole.ReadOnly = true; rtbConsole.Size = new System.Drawing.Size(535, 305);
            pnlMainWorkspace.Controls.Add(lblTitle); pnlMainWorkspace.Controls.Add(lblSubtitle); pnlMainWorkspace.Controls.Add(lblSearchTag); pnlMainWorkspace.Controls.Add(txtSearch); pnlMainWorkspace.Controls.Add(lblComboTag); pnlMainWorkspace.Controls.Add(cmbStaff); pnlMainWorkspace.Controls.Add(btnEnroll); pnlMainWorkspace.Controls.Add(rtbConsole);

            // Footer
            pnlFooter.BackColor = Color.FromArgb(15, 23, 42); pnlFooter.Dock = DockStyle.Bottom; pnlFooter.Size = new System.Drawing.Size(820, 35);
            lblFooterText.ForeColor = Color.FromArgb(100, 116, 139); lblFooterText.Location = new System.Drawing.Point(15, 11); lblFooterText.Text = "🔒 AUTOMATED HIGH-SPEED IDENTIFICATION PARALLEL THREAD MUTEX SECURED (AES-256)";
            pnlFooter.Controls.Add(lblFooterText);

            Controls.Add(pnlMainWorkspace); Controls.Add(pnlSidebar); Controls.Add(pnlFooter);
            pnlSidebar.ResumeLayout(false); pnlSidebar.PerformLayout();
            pnlHwBadge.ResumeLayout(false); pnlHwBadge.PerformLayout();
            pnlNetBadge.ResumeLayout(false); pnlNetBadge.PerformLayout();
            pnlMainWorkspace.ResumeLayout(false); pnlMainWorkspace.PerformLayout();
            pnlFooter.ResumeLayout(false); pnlFooter.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Shape of one item in the load-templates reply. userId becomes the ASCII key, and
        /// templateBase64 is decoded into the unmanaged template buffer.
        /// </summary>
        private class RemoteTemplate { public int userId { get; set; } public string templateBase64 { get; set; } = string.Empty; }
        /// <summary>
        /// ToString returns Name, which is the text the combo box shows for each item.
        /// </summary>
        private class DropdownItem
        {
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public override string ToString() => Name;
        }
    }
}
