/*
 * Runs the command-line tool end to end through a Bench fixture. Each test starts units on COM
 * ports with a product number, registers one with Setup in the ASCOM profile, then calls Tool and
 * checks the exit code, the console text and the unit's lamp state. Tool takes the port number
 * first and one-letter commands after it, run left to right in one call. Each test builds its own
 * Bench inside a using, so it is disposed when the test ends.
 */
using System.IO;
using ASCOM.Utilities;
using Xunit;

namespace RalvaLix.Tests
{
    public class ToolTests
    {
        [Fact]
        public void Without_a_port_number_the_tool_warns_and_returns_minus_one()
        {
            using var bench = new Bench();
            // With no arguments the tool exits -1; the second call shows that a lone letter is not
            // taken as a port and is echoed before the warning.
            var (code, output) = bench.Tool();
            Assert.Equal(-1, code);
            Assert.Contains("WARNING No COM port", output);

            (code, output) = bench.Tool("Q");
            Assert.Equal(-1, code);
            Assert.Contains("Q WARNING No COM port specified", output);
        }

        [Fact]
        public void A_lists_each_registered_unit_by_name_and_port()
        {
            using var bench = new Bench();
            // Before any unit is registered, A reports none; the exit code is not checked here.
            Assert.Contains("No Devices Found", bench.Tool("A").Output);

            bench.Start("COM3", 99);
            bench.Setup();
            var (code, output) = bench.Tool("A");
            Assert.Equal(0, code);
            // The asserted text is only a prefix, so more fields may follow the comma after the
            // port.
            Assert.Contains("1 Northwind Device(s) Found:\nFlipFlat on COM3,", output);
        }

        [Fact]
        public void Setup_saves_the_chosen_unit_and_a_wrong_answer_changes_nothing()
        {
            using var bench = new Bench();
            bench.Start("COM3", 99);
            bench.Start("COM4", 20, dmx: true);
            // Setup numbers the units it found from 1 in start order; 7 is out of range for two
            // units, so nothing is written to the profile, as the empty list below confirms.
            var output = bench.Setup("7");
            Assert.Contains("1: FlipFlat (COM3)", output);
            Assert.Contains("2: FlatMan XL2 (COM4)", output);
            Assert.Contains("No unit chosen", output);
            Assert.Empty(new Profile().RegisteredDevices("CoverCalibrator"));

            // Choosing 2 picks the unit started with dmx: true, so the stored Device Name and
            // Driver are those of that panel.
            bench.Setup("2");
            var profile = new Profile { DeviceType = "CoverCalibrator" };
            // A new Profile object reads the values back under the driver id, so Setup must have
            // written them to the profile itself.
            Assert.Equal("COM4", profile.GetValue("ASCOM.OptecMinotro.CoverCalibrator", "COM Port"));
            Assert.Equal("FlatMan XL2", profile.GetValue("ASCOM.OptecMinotro.CoverCalibrator", "Device Name"));
            Assert.Equal("XL2DMX", profile.GetValue("ASCOM.OptecMinotro.CoverCalibrator", "Driver"));
        }

        [Fact]
        public void O_and_C_open_and_close_the_cover_and_wait_for_it()
        {
            using var bench = new Bench();
            bench.Start("COM3", 99);
            bench.Setup();
            // The port is passed as the bare number 3 and refers to COM3; the second line is
            // printed only once the cover has finished moving.
            var (code, output) = bench.Tool("3", "O");
            Assert.Equal(0, code);
            Assert.Contains("Opening Flip-Flat.\nFlip-Flat open.", output);

            (code, output) = bench.Tool("3", "C");
            Assert.Equal(0, code);
            Assert.Contains("Closing Flip-Flat.\nFlip-Flat closed.", output);
        }

        [Fact]
        public void A_unit_without_a_cover_is_not_motorized()
        {
            using var bench = new Bench();
            // Product number 19 has no cover, so O prints a notice instead of moving it, yet still
            // exits 0.
            bench.Start("COM3", 19);
            bench.Setup();
            var (code, output) = bench.Tool("3", "O");
            Assert.Equal(0, code);
            Assert.Contains("This product is not motorized", output);
        }

        [Fact]
        public void L_closes_the_cover_first_and_the_light_stays_on_after_the_tool_exits()
        {
            using var bench = new Bench();
            var unit = bench.Start("COM3", 99);
            bench.Setup();
            // S silences this preparatory run; O leaves the cover open so that L has to close it
            // first.
            bench.Tool("3", "S", "O");
            var (code, output) = bench.Tool("3", "B128", "L");
            Assert.Equal(0, code);
            // B128 comes before L in the same call, so the light comes on at the brightness just
            // set.
            Assert.Contains("Flip-Flat not closed.\nClosing Flip-Flat.\nFlip-Flat closed.\nLight is on at brightness: 128", output);
            // Read from the unit after the tool has returned, showing the lamp is not switched off
            // on exit.
            Assert.True(unit.LampOn);
            Assert.Equal(128, unit.Brightness);
        }

        [Fact]
        public void D_turns_the_light_off_and_waits_for_it()
        {
            using var bench = new Bench();
            var unit = bench.Start("COM3", 99);
            bench.Setup();
            // Lights the lamp silently so D has something to turn off.
            bench.Tool("3", "S", "L");
            Assert.True(unit.LampOn);
            var (code, output) = bench.Tool("3", "D");
            Assert.Equal(0, code);
            Assert.Contains("Turning off light.\nLight is off.", output);
            Assert.False(unit.LampOn);
        }

        [Fact]
        public void B_sets_the_brightness_clamped_to_255_and_G_reads_it_from_the_lit_lamp()
        {
            using var bench = new Bench();
            var unit = bench.Start("COM3", 99);
            bench.Setup();
            // 300 is above 255, so the unit is set to 255; L is needed because G reads the
            // brightness from a lit lamp.
            bench.Tool("3", "S", "B300", "L");
            Assert.Equal(255, unit.Brightness);
            var (code, output) = bench.Tool("3", "G");
            Assert.Equal(0, code);
            Assert.Contains("Brightness is 255", output);
        }

        [Fact]
        public void V_F_and_P_report_the_versions_and_the_product()
        {
            using var bench = new Bench();
            bench.Start("COM3", 99);
            bench.Setup();
            var (code, output) = bench.Tool("3", "V", "F", "P");
            Assert.Equal(0, code);
            // V reports the tool's own version, F the unit's firmware and P its product number,
            // one line each in argument order.
            Assert.Contains("AACmd Version: 1.0.0.0\nFirmware Version: 203\nProductID: 99", output);
        }

        [Fact]
        public void S_is_silent_and_otherwise_the_run_is_appended_to_the_log()
        {
            using var bench = new Bench();
            bench.Start("COM3", 99);
            bench.Setup();
            // With S the only output is the final state line and no log file is created.
            Assert.Equal((0, "Flip-Flat open.\n"), bench.Tool("3", "S", "O"));
            Assert.False(File.Exists("FFLog.txt"));

            bench.Tool("3", "C");
            // Without S the run is appended to FFLog.txt under the port number; carriage returns
            // are stripped so the match does not depend on line endings.
            Assert.Contains("COMPORT:3\nClosing Flip-Flat.\nFlip-Flat closed.", File.ReadAllText("FFLog.txt").Replace("\r", ""));
        }

        [Fact]
        public void A_port_without_a_unit_an_unknown_letter_and_B_without_a_number_are_reported()
        {
            using var bench = new Bench();
            bench.Start("COM3", 99);
            bench.Setup();
            // No unit runs on COM5, so the tool stops with -1 and this single line before trying
            // O.
            Assert.Equal((-1, "No Northwind device on COM5\n"), bench.Tool("5", "O"));

            var (code, output) = bench.Tool("3", "X");
            // An unknown letter is reported but does not fail the run, unlike B without a number,
            // which exits -1 with a warning.
            Assert.Equal(0, code);
            Assert.Contains("X Command not recognized", output);

            (code, output) = bench.Tool("3", "B");
            Assert.Equal(-1, code);
            Assert.StartsWith("WARNING", output);
        }

        [Fact]
        public void An_XL2_panel_lights_and_goes_dark()
        {
            using var bench = new Bench();
            var unit = bench.Start("COM4", 20, dmx: true);
            bench.Setup();
            var (code, output) = bench.Tool("4", "B200", "L");
            Assert.Equal(0, code);
            Assert.Contains("Light is on at brightness: 200", output);
            // The panel's brightness is polled with WaitFor instead of being read once as for the
            // cover unit.
            Assert.True(Bench.WaitFor(() => unit.Brightness == 200));

            (code, output) = bench.Tool("4", "D");
            Assert.Equal(0, code);
            Assert.Contains("Light is off.", output);
            Assert.True(Bench.WaitFor(() => unit.Brightness == 0));

            (code, output) = bench.Tool("4", "F");
            // F is not supported for this panel, so it fails with -1.
            Assert.Equal(-1, code);
            Assert.Contains("not implemented", output);
        }
    }
}
