/*
 * Each test builds its own Terminal in a using block, so the window, the backend process and the
 * finger file are all cleaned up between tests. Most tests drive the form and read its log,
 * badges, clock and staff list. One test calls FutronicScanner directly against the finger file.
 * The backend keeps templates and clockings in memory, so every test that starts a backend begins
 * with none.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace prilenor.Tests
{
    public class TerminalTests
    {
        /// <summary>
        /// save-template answers 404 for a userId that is not in staff.json, and Post then throws.
        /// </summary>
        private const string OneTemplate = "{\"userId\":1,\"templateBase64\":\"AAEC\"}";

        [Fact]
        public void Start_opens_the_window_and_reports_the_dll_check()
        {
            // No backend is needed here; the DLL check alone writes this line.
            using var terminal = new Terminal(backend: false);

            terminal.WaitForLog("DLL Loaded: True");
            Assert.True(terminal.OnUi(() => terminal.Form.Visible));
        }

        [Fact]
        public void Scanner_start_reports_the_sensor_and_starts_the_clock()
        {
            using var terminal = new Terminal(backend: false);

            // 320 × 480 = 153600, one byte per pixel.
            terminal.WaitForLog("Scanner detected: 320x480, 153600 bytes");
            // Waiting for two successive changes shows the clock keeps ticking after its first
            // update.
            terminal.WaitFor(() => terminal.Clock.Text != "00:00:00 AM");
            string first = terminal.OnUi(() => terminal.Clock.Text);
            terminal.WaitFor(() => terminal.Clock.Text != first);
        }

        [Fact]
        public void Template_sync_on_start_caches_the_saved_templates()
        {
            // Saving the template before the form starts lets the startup sync find exactly one
            // template.
            using var terminal = new Terminal(beforeStart: () => Terminal.Post("api/attendance/save-template", OneTemplate));

            terminal.WaitForLog("Synchronized 1 active biometric identities");
            terminal.WaitFor(() => terminal.HardwareBadge.Text == "SYSTEM AUTOMATED");
        }

        [Fact]
        public void Network_badge_follows_the_backend()
        {
            using var terminal = new Terminal(backend: false);
            // With no backend at start, the cache fails and the badge stays offline.
            terminal.WaitForLog("Cache initialization failed");
            Assert.Equal("CLOUDLINK OFFLINE", terminal.OnUi(() => terminal.NetworkBadge.Text));

            terminal.StartBackend();

            // The badge must turn active on its own once the backend is up, with no restart of the
            // terminal.
            terminal.WaitFor(() => terminal.NetworkBadge.Text == "CLOUDLINK ACTIVE");
        }

        [Fact]
        public void Staff_search_lists_the_matches_from_two_letters_on()
        {
            using var terminal = new Terminal();

            // The backend matches names case-insensitively, so lower case finds both names that
            // contain Mensah.
            terminal.Do(() => terminal.Search.Text = "mensah");
            terminal.WaitFor(() => terminal.Staff.Items.Count > 0);
            Assert.Equal(new[] { "Bernard Mensah", "Daniel Mensah-Boateng" },
                terminal.OnUi(() => terminal.Staff.Items.Cast<object>().Select(i => i.ToString()).ToArray()));
            Assert.Equal(0, terminal.OnUi(() => terminal.Staff.SelectedIndex));

            // A single letter must not trigger a search, so after a second the list still holds
            // the two earlier matches.
            terminal.Do(() => terminal.Search.Text = "a");
            Thread.Sleep(1000);
            Assert.Equal(2, terminal.OnUi(() => terminal.Staff.Items.Count));
        }

        [Fact]
        public void Enrolment_saves_the_template_of_the_selected_staff_member()
        {
            using var terminal = new Terminal();
            terminal.WaitForLog("Scanner polling engine armed");
            terminal.Do(() => terminal.Enrol.PerformClick());
            // Enrol with nothing selected only raises this alert.
            terminal.WaitForLog("Validation Alert: Target a profile match.");

            terminal.EnrolFinger("Bernard Mensah", Terminal.Finger(1));

            Assert.Contains("Enrollment complete!", terminal.LogText);
            // Expects Bernard Mensah to have id 2 in staff.json.
            Assert.Contains("{\"userId\":2,\"templateBase64\":\"", Terminal.Http.GetStringAsync("api/attendance/load-templates").Result);
        }

        [Fact]
        public void Walk_up_identification_clocks_the_enrolled_finger_in_and_out()
        {
            using var terminal = new Terminal();
            terminal.EnrolFinger("Esther Adjei", Terminal.Finger(1));

            Terminal.PlaceFinger(Terminal.Finger(1));
            // The backend counts this person's clockings on that date: the first is odd, so IN,
            // and the second is even, so OUT.
            terminal.WaitForLog("Esther Adjei Clocked IN successfully!");
            Terminal.PlaceFinger(Terminal.Finger(1));
            terminal.WaitForLog("Esther Adjei Clocked OUT successfully!");
            // A different seed gives an image that matches no enrolled template.
            Terminal.PlaceFinger(Terminal.Finger(2));
            terminal.WaitForLog("No matching fingerprint found.");
        }

        [Fact]
        public void FutronicScanner_captures_the_finger_on_the_sensor()
        {
            IntPtr device = FutronicScanner.InitializeAndOpen();
            try
            {
                File.Delete(Terminal.FingerPath);
                // With no finger file the capture returns null.
                Assert.Null(FutronicScanner.CaptureFrame(device));

                byte[] finger = Terminal.Finger(3);
                Terminal.PlaceFinger(finger);
                byte[]? frame = FutronicScanner.CaptureFrame(device);

                Assert.NotNull(frame);
                // The frame has the full sensor size, with the finger's bytes first and zero
                // padding after them.
                Assert.Equal(320 * 480, frame!.Length);
                Assert.Equal(finger, frame.Take(finger.Length));
                Assert.All(frame.Skip(finger.Length), b => Assert.Equal(0, b));
            }
            finally
            {
                // Runs even when an assertion fails, so the device is closed and the finger file
                // removed for the next test.
                FutronicScanner.ftrScanCloseDevice(device);
                FutronicScanner.ftrScanTerminate();
                File.Delete(Terminal.FingerPath);
            }
        }

        [Fact]
        public void Close_terminal_closes_the_window_and_ends_the_waiting_capture()
        {
            using var terminal = new Terminal(beforeStart: () => Terminal.Post("api/attendance/save-template", OneTemplate));
            terminal.WaitForLog("Synchronized 1 active biometric identities");
            // Gives the terminal time to begin waiting on a capture before it is closed.
            Thread.Sleep(1000);

            terminal.Do(() => terminal.Exit.PerformClick());

            Assert.True(SpinWait.SpinUntil(() => terminal.Closed, 10000));
            Thread.Sleep(500);
            // A finger placed after closing must stay on disk, which shows that no capture is
            // still waiting to take it.
            Terminal.PlaceFinger(Terminal.Finger(4));
            Thread.Sleep(1000);
            Assert.True(File.Exists(Terminal.FingerPath), "a capture took the finger after the window closed");
        }
    }
}
