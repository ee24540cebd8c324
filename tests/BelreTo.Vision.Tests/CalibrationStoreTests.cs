/*
 * Tests CalibrationStore on real temporary folders. The tests check that records survive a save
 * and reload unchanged, that removal renumbers Index both in memory and on disk, and that a record
 * added while a removal is renumbering is kept. They also check that CalibrationInfo.Clone shares
 * no nested object with its original, and that ConvertPixelToPosition follows the camera mount;
 * the expected numbers for each mount are worked out by hand in the comments. Record fills every
 * nested member with non-default values, so JSON comparisons and clone checks exercise all of
 * them.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelreTo.Robot.Enums;
using BelreTo.Robot.Models;
using BelreTo.Robot.Models.Robot;
using BelreTo.Vision.Calibration.Enums;
using BelreTo.Vision.Calibration.Models;
using BelreTo.Vision.Calibration.Services;
using Newtonsoft.Json;
using Xunit;

namespace BelreTo.Vision.Tests
{
    public class CalibrationStoreTests
    {
        /// <summary>
        /// The affine argument is a 2×3 matrix: the first two columns scale or rotate and the last
        /// column adds the offset.
        /// </summary>
        private static CalibrationInfo Record(string name, CameraMount mount, double[,] affine) => new()
        {
            Id = Guid.NewGuid(),
            Name = name,
            CameraMount = mount,
            Pick = new PickInfo { PickPlaceModel = PickPlaceModel.Magnetic },
            CenterPoint = new RPoint { X = 1, Y = 2, Z = 3, U = 4 },
            MarkPoint = new RPoint { X = 5, Y = 6, U = 0 },
            Tool = new RobotTool { X = 1.5, Y = -2.5 },
            Arm = RobotArm.Scara,
            CalibPoints = new ObservableCollection<RobotPixelPoint>
            {
                new() { Number = 1, Robot = new PointF(100, 200), Pixel = new PointF(10, 20) },
            },
            RobotCameraRotationMatrix = new double[,] { { 0, -1 }, { 1, 0 } },
            AffineTransformationMaterial = affine,
            PixelScaleX = 0.05,
        };

        /// <summary>
        /// The Guid in "N" format gives each test its own folder name, so tests never share stored
        /// records.
        /// </summary>
        private static string TempFolder() => Path.Combine(Path.GetTempPath(), "calib-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void Records_SaveReloadEqual_AndRemovalRenumbersIndex()
        {
            string folder = TempFolder();
            try
            {
                var store = new CalibrationStore(folder);
                store.LoadAll();
                var first = store.AddOrUpdateCalibration(Record("First", CameraMount.FixedDown, new double[,] { { 2, 0, 10 }, { 0, 3, 20 } }));
                var second = store.AddOrUpdateCalibration(Record("Second", CameraMount.MobileJ4, new double[,] { { 1, 0, 0 }, { 0, 1, 0 } }));
                // Indices start at 1 and follow the order of addition.
                Assert.Equal((1, 2), (first.Index, second.Index));

                var reloaded = new CalibrationStore(folder);
                reloaded.LoadAll();
                // Records are compared through their Json.NET text, so every serialized field,
                // nested ones included, must survive the reload.
                Assert.Equal(new[] { first, second }.Select(JsonConvert.SerializeObject),
                             reloaded.GetAllCalibrations().Select(JsonConvert.SerializeObject));
                Assert.Equal(new PointF(100, 200), reloaded.GetCalibration(second.Id).CalibPoints[0].Robot);

                Assert.True(reloaded.RemoveCalibration(first.Id));
                // A second removal of the same Id finds nothing and returns false.
                Assert.False(reloaded.RemoveCalibration(first.Id));
                var left = Assert.Single(reloaded.GetAllCalibrations());
                // The remaining record moves from Index 2 to 1, and the third store shows that the
                // new index was written to disk as well.
                Assert.Equal((second.Id, 1), (left.Id, left.Index));
                var third = new CalibrationStore(folder);
                third.LoadAll();
                Assert.Equal(1, Assert.Single(third.GetAllCalibrations()).Index);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task Removal_KeepsARecordAddedWhileItRenumbers()
        {
            string folder = TempFolder();
            try
            {
                var store = new CalibrationStore(folder);
                var identity = new double[,] { { 1, 0, 0 }, { 0, 1, 0 } };
                // A hundred records make the renumbering long enough for the addition below to
                // overlap it.
                var records = Enumerable.Range(0, 100)
                    .Select(i => store.AddOrUpdateCalibration(Record("R" + i, CameraMount.FixedDown, identity))).ToList();

                var removal = Task.Run(() => store.RemoveCalibration(records[0].Id));
                // 第二项改为 Index 1 时，删除正在逐项重排写盘
                while (records[1].Index != 1 && !removal.IsCompleted) Thread.MemoryBarrier();
                var late = store.AddOrUpdateCalibration(Record("Late", CameraMount.FixedDown, identity));
                Assert.True(await removal);

                // 99 records are left after the removal, and together with the late one that makes
                // 100.
                Assert.Equal(100, store.GetAllCalibrations().Count);
                Assert.Same(late, store.GetCalibration(late.Id));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Clone_StaysIndependentOfItsOriginal()
        {
            var original = Record("A", CameraMount.FixedUp, new double[,] { { 1, 0, 0 }, { 0, 1, 0 } });
            var copy = original.Clone();
            Assert.Equal(JsonConvert.SerializeObject(original), JsonConvert.SerializeObject(copy));

            // Every nested member of the copy is changed: points, tool, pick settings, a list
            // item, the list itself and both arrays.
            copy.CenterPoint.X = 99;
            copy.MarkPoint.U = 99;
            copy.Tool.X = 99;
            copy.Pick.PickPlaceModel = PickPlaceModel.Vacuum;
            copy.CalibPoints[0].Number = 99;
            copy.CalibPoints.Add(new RobotPixelPoint());
            copy.AffineTransformationMaterial[0, 0] = 99;
            copy.RobotCameraRotationMatrix[0, 0] = 99;

            // The original keeps all its values, so none of those objects is shared with the copy.
            Assert.Equal(1, original.CenterPoint.X);
            Assert.Equal(0, original.MarkPoint.U);
            Assert.Equal(1.5, original.Tool.X);
            Assert.Equal(PickPlaceModel.Magnetic, original.Pick.PickPlaceModel);
            Assert.Equal(1, Assert.Single(original.CalibPoints).Number);
            Assert.Equal(1, original.AffineTransformationMaterial[0, 0]);
            Assert.Equal(0, original.RobotCameraRotationMatrix[0, 0]);
        }

        [Fact]
        public void ConvertPixelToPosition_FollowsTheCameraMount()
        {
            var store = new CalibrationStore(TempFolder());
            var identity = new double[,] { { 1, 0, 0 }, { 0, 1, 0 } };

            // 固定向下：仅仿射，角度取反
            var down = Record("Down", CameraMount.FixedDown, new double[,] { { 2, 0, 10 }, { 0, 3, 20 } });
            // Worked case: x = 2·1 + 0·2 + 10 = 12 and y = 0·1 + 3·2 + 20 = 26; the angle 30 comes
            // back as -30.
            Assert.Equal((true, 12, 26, -30), store.ConvertPixelToPosition((1, 2, 30), null, down));

            // 固定向上：点 (15, 10) 在法兰 (10, 10, 90°) 下的工具偏移为 R(-90)·(5, 0) = (0, -5)；ProTon 翻转 r
            var up = Record("Up", CameraMount.FixedUp, identity);
            AssertNear((0, -5, 7), store.ConvertPixelToPosition((15, 10, 7), new double[] { 10, 10, 90 }, up));
            AssertNear((0, 5, 7), store.ConvertPixelToPosition((15, 10, 7), new double[] { 10, 10, 90 }, up, RobotBrand.ProTon));

            // J4 移动：相对首个标定点 (100, 200) 的 (10, 5) 转 90° 为 (-5, 10)，加当前位姿 (50, 60)
            var j4 = Record("J4", CameraMount.MobileJ4, identity);
            // U comes back as the negated pixel angle, -7.
            AssertNear((45, 70, -7), store.ConvertPixelToPosition((110, 205, 7), new double[] { 50, 60, 90 }, j4));

            // XY 平台：不旋转，仅平移
            var xy = Record("XY", CameraMount.MobileDown_XYPlatform, identity);
            // (110 - 100 + 50, 205 - 200 + 60) = (60, 65); the pose's 90° is ignored and the pixel
            // angle 7 is returned as is.
            AssertNear((60, 65, 7), store.ConvertPixelToPosition((110, 205, 7), new double[] { 50, 60, 90 }, xy));
        }

        [Fact]
        public void ConvertPixelToPosition_ById_UsesTheStoredRecord_AndRejectsAnUnknownId()
        {
            string folder = TempFolder();
            try
            {
                var store = new CalibrationStore(folder);
                var down = store.AddOrUpdateCalibration(Record("Down", CameraMount.FixedDown, new double[,] { { 2, 0, 10 }, { 0, 3, 20 } }));
                // Looking the record up by Id gives the same result as passing the record itself.
                Assert.Equal((true, 12, 26, -30), store.ConvertPixelToPosition((1, 2, 30), null, down.Id));
                // An unknown Id yields Valid false instead of an exception.
                Assert.False(store.ConvertPixelToPosition((1, 2, 30), null, Guid.NewGuid()).Valid);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Valid must be true, and the values must agree to 9 decimal places.
        /// </summary>
        private static void AssertNear((double X, double Y, double U) expected, (bool Valid, double X, double Y, double U) actual)
        {
            Assert.True(actual.Valid);
            Assert.Equal(expected.X, actual.X, 9);
            Assert.Equal(expected.Y, actual.Y, 9);
            Assert.Equal(expected.U, actual.U, 9);
        }
    }
}
