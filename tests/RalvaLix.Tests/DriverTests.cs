using System;
using System.Linq;
using System.Threading;
using ASCOM;
using ASCOM.Common.DeviceInterfaces;
using BriteNix;
using BriteNix.Management;
using Xunit;

namespace RalvaLix.Tests
{
    public class DriverTests
    {
        /// <summary>
        /// The cover state comes from the driver's polling, so this waits until it is no longer
        /// Unknown before any test asserts on it; a unit that never answers fails here after five
        /// seconds.
        /// </summary>
        private static Minotro Connect(string comPort)
        {
            var minotro = new Minotro(comPort) { Connected = true };
            Assert.True(Bench.WaitFor(() => minotro.CoverState != CoverStatus.Unknown));
            return minotro;
        }

        [Fact]
        public void Minotro_connects_and_reads_the_unit()
        {
            using var bench = new Bench();
            bench.Start("COM3", 99);
            Assert.Throws<NotConnectedException>(() => new Minotro("COM3").OpenCover());

            var minotro = Connect("COM3");
            Assert.True(minotro.Connected);
            Assert.Equal(ProductArray.Flip_Flat, minotro.ProductNumber);
            Assert.Equal("203", minotro.Action("FirmwareVersion", ""));
            Assert.True(minotro.UseCurrentSense);
            Assert.Equal(CoverStatus.Closed, minotro.CoverState);
            Assert.Equal(CalibratorStatus.Off, minotro.CalibratorState);
            Assert.Throws<MethodNotImplementedException>(() => minotro.Action("Park", ""));

            minotro.Connected = false;
            Assert.False(minotro.Connected);

            // Disposed while connected, it releases the port.
            minotro = Connect("COM3");
            minotro.Dispose();
            Assert.False(minotro.Connected);
        }

        [Fact]
        public void Minotro_opens_closes_and_halts_the_cover()
        {
            using var bench = new Bench();
            bench.Start("COM3", 99);
            var minotro = Connect("COM3");
            minotro.OpenCover();
            Assert.Equal(CoverStatus.Moving, minotro.CoverState);
            Assert.True(Bench.WaitFor(() => minotro.CoverState == CoverStatus.Open));

            minotro.CloseCover();
            Assert.True(Bench.WaitFor(() => minotro.CoverState == CoverStatus.Closed));

            minotro.OpenCover();
            minotro.HaltCover();
            Thread.Sleep(1500);
            Assert.Equal(CoverStatus.Unknown, minotro.CoverState);
            minotro.Connected = false;
        }

        [Fact]
        public void Minotro_lights_at_a_brightness_closing_an_open_cover_first_and_turns_off()
        {
            using var bench = new Bench();
            var unit = bench.Start("COM3", 99);
            var minotro = Connect("COM3");
            minotro.CalibratorOn(100);
            Assert.True(Bench.WaitFor(() => minotro.CalibratorState == CalibratorStatus.Ready));
            Assert.Equal(100, minotro.Brightness);
            Assert.True(Bench.WaitFor(() => unit.LampOn && unit.Brightness == 100));
            Assert.Throws<InvalidValueException>(() => minotro.CalibratorOn(256));

            minotro.CalibratorOff();
            Assert.True(Bench.WaitFor(() => minotro.CalibratorState == CalibratorStatus.Off && !unit.LampOn));

            minotro.OpenCover();
            Assert.True(Bench.WaitFor(() => minotro.CoverState == CoverStatus.Open));
            minotro.CalibratorOn(50);
            Assert.True(Bench.WaitFor(() => unit.LampOn && unit.Brightness == 50));
            Assert.Equal(CoverStatus.Closed, minotro.CoverState);

            // Without AACmd the lamp goes off when the driver disconnects.
            minotro.Connected = false;
            Assert.True(Bench.WaitFor(() => !unit.LampOn));
        }

        [Fact]
        public void Minotro_LampOn_relights_at_the_cached_brightness()
        {
            using var bench = new Bench();
            var unit = bench.Start("COM3", 99);
            var minotro = Connect("COM3");
            minotro.Brightness = 80;
            minotro.LampOn();
            Assert.True(Bench.WaitFor(() => minotro.CalibratorState == CalibratorStatus.Ready));
            Assert.Equal(80, minotro.Brightness);
            Assert.True(Bench.WaitFor(() => unit.LampOn && unit.Brightness == 80));
            minotro.Connected = false;
        }

        [Fact]
        public void Minotro_without_a_cover_or_without_a_lamp_refuses_what_it_lacks()
        {
            using var bench = new Bench();
            bench.Start("COM3", 19);
            bench.Start("COM5", 98);
            var flatMan = Connect("COM3");
            Assert.Equal(CoverStatus.NotPresent, flatMan.CoverState);
            Assert.Throws<MethodNotImplementedException>(() => flatMan.OpenCover());

            var flipMask = Connect("COM5");
            Assert.Equal(CalibratorStatus.NotPresent, flipMask.CalibratorState);
            Assert.Throws<MethodNotImplementedException>(() => flipMask.CalibratorOff());
            Assert.Throws<PropertyNotImplementedException>(() => flipMask.Brightness);
            flatMan.Connected = false;
            flipMask.Connected = false;
        }

        [Fact]
        public void Minotro_sets_current_sense_and_motor_reverse_on_the_unit()
        {
            using var bench = new Bench();
            bench.Start("COM3", 99);
            var minotro = Connect("COM3");
            Assert.False(minotro.ReverseMotor);
            minotro.UseCurrentSense = false;
            minotro.ReverseMotor = true;
            Assert.True(Bench.WaitFor(() => !minotro.UseCurrentSense && minotro.ReverseMotor));
            minotro.Connected = false;
        }

        [Fact]
        public void XL2_lights_goes_dark_and_keeps_the_light_on_after_KeepLightOn()
        {
            using var bench = new Bench();
            var unit = bench.Start("COM4", 20, dmx: true);
            var xl2 = new XL2("COM4") { Connected = true };
            Assert.Equal(CalibratorStatus.Off, xl2.CalibratorState);
            xl2.CalibratorOn(150);
            Assert.Equal(CalibratorStatus.Ready, xl2.CalibratorState);
            Assert.True(Bench.WaitFor(() => unit.Brightness == 150));
            xl2.CalibratorOff();
            Assert.True(Bench.WaitFor(() => unit.Brightness == 0));

            xl2.CalibratorOn(90);
            xl2.Connected = false;
            Assert.True(Bench.WaitFor(() => unit.Brightness == 0));

            xl2.Connected = true;
            xl2.CalibratorOn(90);
            xl2.KeepLightOn();
            xl2.Connected = false;
            Thread.Sleep(300);
            Assert.Equal(90, unit.Brightness);
        }

        [Fact]
        public void The_lookup_names_each_unit_by_its_product()
        {
            using var bench = new Bench();
            bench.Start("COM3", 99);
            bench.Start("COM4", 20, dmx: true);
            bench.Start("COM5", 19);
            var devices = WindowsDeviceLookup.GetDevices().OrderBy(d => d.ComPort).ToList();
            Assert.Equal(new[] { "FlipFlat (COM3)", "FlatMan XL2 (COM4)", "FlatMan (COM5)" }, devices.Select(d => d.DisplayName));
            Assert.Equal(new[] { Drivers.MinotroSerial, Drivers.XL2DMX, Drivers.MinotroSerial }, devices.Select(d => d.Driver));
        }

        [Fact]
        public void GetProductType_asks_the_unit_and_fails_when_nothing_answers()
        {
            using var bench = new Bench();
            bench.Start("COM3", 98);
            bench.Start("COM4", 20, dmx: true);
            Assert.Equal(ProductArray.Flip_Mask, DeviceLookup.GetProductType("COM3"));
            Assert.ThrowsAny<Exception>(() => DeviceLookup.GetProductType("COM4"));
        }
    }
}
