/*
 * Drives the LISP functions end to end. Each test types a call into Host.Eval, checks the printed
 * value, and then inspects what the call changed: viewport properties, system variables or a
 * written file. Objects are named by the hex text that Host.Hex gives, and each test begins with
 * Layout1 current, paper space active and the first viewport at centre (10,5) and scale 0.5.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using VelroNor.Example;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The stand-in keeps the active document and the system variables in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelroNor.Tests
{
    // Each test gets a fresh drawing from the example host and calls the functions as a user types them.
    public class LispCommandsTests
    {
        readonly Drawing d = Host.Open();

        /// <summary>
        /// Index 0 is Layout1's viewport (handle 8) and index 1 is Layout2's (handle B).
        /// </summary>
        string Vp(int i) => Host.Hex(d.Viewports[i].ObjectId);

        [Fact]
        public void SaveToSATWritesTheBodyMovedByTheEcs()
        {
            string file = Path.GetTempFileName();
            // Nine lines are the header line plus the eight box corners. Corner (1,0,0) turned a
            // quarter about Z becomes (0,1,0), and moving it by (10,20,0) gives "10 21 0".
            Assert.Equal("T", Host.Eval($"(AEM-Net-MassElementSaveToSAT \"{Host.Hex(d.MassElement.ObjectId)}\" \"{file}\")"));
            string[] lines = File.ReadAllLines(file);
            // The box corner (1,0,0), turned a quarter about Z and moved by (10,20,0).
            Assert.Equal(9, lines.Length);
            Assert.Contains("10 21 0", lines);
        }

        [Fact]
        public void SaveCountsOnlyTextAndNeedsAMassElement()
        {
            string file = Path.GetTempFileName();
            // The extra 5 between the handle and the file name is not text, so it is passed over.
            // The handle "XYZ" is not hex, and a viewport is not a mass element, so both later
            // calls give nil.
            Assert.Equal("T", Host.Eval($"(AEM-Net-MassElementSaveToSAT \"{Host.Hex(d.MassElement.ObjectId)}\" 5 \"{file}\")"));
            Assert.Equal("nil", Host.Eval($"(AEM-Net-MassElementSaveToSAT \"XYZ\" \"{file}\")"));
            Assert.Equal("nil", Host.Eval($"(AEM-Net-MassElementSaveToSAT \"{Vp(0)}\" \"{file}\")"));
        }

        [Fact]
        public void FreezeThawFreezesWithNilAndThawsWithout()
        {
            // A trailing nil freezes and the same call without it thaws. Each call echoes the
            // names that matched, and FrozenLayers keeps Walls before Doors because that is the
            // freeze order.
            Assert.Equal("\"Walls,Doors\"", Host.Eval($"(AEM-VPFreezeThaw \"{Vp(0)}\" \"Walls,Doors\" nil)"));
            Assert.Equal(new[] { d.Layers["Walls"], d.Layers["Doors"] }, d.Viewports[0].FrozenLayers);
            Assert.Equal("\"Walls,Doors\"", Host.Eval($"(AEM-VPFreezeThaw \"{Vp(0)}\" \"Walls,Doors\")"));
            Assert.Empty(d.Viewports[0].FrozenLayers);
        }

        [Fact]
        public void FreezeThawSkipsEmptyAndUnknownNames()
        {
            // Empty entries and unknown layers are dropped from the echo. When no name remains, or
            // the handle FFFF names no object, the result is nil.
            Assert.Equal("\"Walls,Doors\"", Host.Eval($"(AEM-VPFreezeThaw \"{Vp(0)}\" \"Walls,,Nope,Doors\" nil)"));
            Assert.Equal("nil", Host.Eval($"(AEM-VPFreezeThaw \"{Vp(0)}\" \"Nope\" nil)"));
            Assert.Equal("nil", Host.Eval("(AEM-VPFreezeThaw \"FFFF\" \"Walls\" nil)"));
        }

        [Fact]
        public void ViewChangeSetsTheViewAndShowsTheTargetAtTheCenterPoint()
        {
            Viewport vp = d.Viewports[0];
            // Whatever the direction, twist and scale, the new target (5,6,7) must land on the
            // viewport's paper-space CenterPoint (100,50,0).
            Assert.Equal("T", Host.Eval($"(AEM-VPViewChange \"{Vp(0)}\" '(5 6 7) '(1 1 1) 0.5 2)"));
            Assert.Equal((new Point3d(5, 6, 7), new Vector3d(1, 1, 1), 0.5, 2.0), (vp.ViewTarget, vp.ViewDirection, vp.TwistAngle, vp.CustomScale));
            Assert.Equal("(100.0 50.0 0.0)", Host.Eval($"(AEM-WCS2DCS \"{Vp(0)}\" '(5 6 7))"));
        }

        [Fact]
        public void ViewChangeTakesIntegersAndRefusesScaleZero()
        {
            Viewport vp = d.Viewports[0];
            // Scale 0 is refused with nil and leaves the direction and scale as Open set them. The
            // integer twist 1 and the Int32 scale 40000 are then accepted as doubles.
            Assert.Equal("nil", Host.Eval($"(AEM-VPViewChange \"{Vp(0)}\" '(5 6 7) '(1 1 1) 1 0)"));
            Assert.Equal((new Vector3d(0, 0, 1), 0.5), (vp.ViewDirection, vp.CustomScale));
            Assert.Equal("T", Host.Eval($"(AEM-VPViewChange \"{Vp(0)}\" '(5 6 7) '(1 1 1) 1 40000)"));
            Assert.Equal((1.0, 40000.0), (vp.TwistAngle, vp.CustomScale));
        }

        [Fact]
        public void UcsChangeSetsTheViewportUcsAndReturnsToPaperSpace()
        {
            // The arguments are the origin followed by the X, Y and Z axes. The state line shows
            // them back as matrix columns with the icon on, and CVPORT is back at 1 afterwards.
            Assert.Equal("T", Host.Eval($"(AEM-VPUcsChange \"{Vp(0)}\" '(1 2 3) '(0 1 0) '(-1 0 0) '(0 0 1))"));
            Assert.EndsWith("ucs origin (1.0 2.0 3.0) x (0.0 1.0 0.0) y (-1.0 0.0 0.0) z (0.0 0.0 1.0) icon on", Host.State(d.Viewports[0]));
            Assert.Equal(1, Application.GetSystemVariable("CVPORT"));
        }

        [Fact]
        public void UcsChangeNeedsALayoutTabFourPointsAndTheCurrentLayout()
        {
            string points = "'(1 2 3) '(0 1 0) '(-1 0 0) '(0 0 1)";
            // Each nil comes from exactly one unmet condition: TILEMODE 1 (the model tab), only
            // three points, or Layout2's viewport while Layout1 is current.
            Application.SetSystemVariable("TILEMODE", 1);
            Assert.Equal("nil", Host.Eval($"(AEM-VPUcsChange \"{Vp(0)}\" {points})"));
            Application.SetSystemVariable("TILEMODE", 0);
            Assert.Equal("nil", Host.Eval($"(AEM-VPUcsChange \"{Vp(0)}\" '(1 2 3) '(0 1 0) '(-1 0 0))"));
            Assert.Equal("nil", Host.Eval($"(AEM-VPUcsChange \"{Vp(1)}\" {points})"));
        }

        /// <summary>
        /// In the expected value, (12,5) lies (2,0) from the view centre (10,5). Scaled by 0.5 that
        /// becomes (1,0), and adding CenterPoint (100,50) gives (101,50,0). Without a point, the
        /// call gives nil.
        /// </summary>
        [Fact]
        public void Wcs2DcsMapsAWorldPointToPaperSpace()
        {
            // ViewCenter (10,5), CenterPoint (100,50) and CustomScale 0.5, in a plan view.
            Assert.Equal("(101.0 50.0 0.0)", Host.Eval($"(AEM-WCS2DCS \"{Vp(0)}\" '(12 5 0))"));
            Assert.Equal("nil", Host.Eval($"(AEM-WCS2DCS \"{Vp(0)}\")"));
        }
    }
}
