/*
 * Drives CameraCalibrationService end to end against a SimulatedRobot whose tool offset, camera
 * pose and pixel scale are known, so each result can be checked against the hidden truth. Rig
 * builds a robot, a service with capture and place-block callbacks routed into that robot, and a
 * CalibrationInfo for one camera mount. The tests cover these paths: tool calibration alone, the
 * refused cases, tool calibration followed by nine-point with the matrix and scales copied across,
 * and the simulation brand where nine-point finds the matrix itself. Pixel-to-robot conversions go
 * through a CalibrationStore built on the current folder, with the record passed in directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BelreTo.Robot.Enums;
using BelreTo.Robot.Models;
using BelreTo.Robot.Simulation;
using BelreTo.Vision.Calibration.Enums;
using BelreTo.Vision.Calibration.Models;
using BelreTo.Vision.Calibration.Services;
using Xunit;

namespace BelreTo.Vision.Tests
{
    public class CalibrationServiceTests
    {
        /// <summary>
        /// For MobileJ4 the simulated camera rides on the arm, and its tool offset (12, -8) is the
        /// camera centre; for the other mounts the camera is fixed at (300, 100) and (25, 15) is
        /// the gripper offset.
        /// </summary>
        private static (SimulatedRobot Robot, CameraCalibrationService Service, CalibrationInfo Record) Rig(
            CameraMount mount, double imageAngle, PickPlaceModel pick = PickPlaceModel.Magnetic)
        {
            var robot = new SimulatedRobot
            {
                CameraOnArm = mount == CameraMount.MobileJ4,
                CameraX = 300,
                CameraY = 100,
                ImageAngle = imageAngle,
                ToolX = mount == CameraMount.MobileJ4 ? 12 : 25,
                ToolY = mount == CameraMount.MobileJ4 ? -8 : 15,
            };
            var service = new CameraCalibrationService
            {
                CaptureAndProcessCallback = () => Task.FromResult(robot.Capture()),
                PromptPlaceCalibrationBlockCallback = () =>
                {
                    robot.PlaceBlock();
                    return Task.FromResult(true);
                },
            };
            // 中心点让工具点（相机中心）大致落在视野内
            var record = new CalibrationInfo
            {
                Id = Guid.NewGuid(),
                Name = mount.ToString(),
                CameraMount = mount,
                Pick = new PickInfo { PickPlaceModel = pick },
                HomePoint = new RPoint { X = 100, Y = -200, Z = 50 },
                CenterPoint = new RPoint { X = 278, Y = 88, Z = 10, U = 5 },
                Width = 20,
                Height = 15,
            };
            // With a moving camera the block must already lie on the table; record.Angle 30 and
            // the block at (292, 79) are used by the MobileJ4 test, which expects nine-point to
            // mark this spot.
            if (mount == CameraMount.MobileJ4)
            {
                record.Angle = 30;
                robot.SetBlockOnTable(292, 79);
            }
            return (robot, service, record);
        }

        /// <summary>
        /// Covers all three supported mounts at a 30° image angle, plus FixedDown at 0° and 90°,
        /// and both pick models.
        /// </summary>
        [Theory]
        [InlineData(CameraMount.FixedDown, 30, PickPlaceModel.Vacuum)]
        [InlineData(CameraMount.FixedUp, 30, PickPlaceModel.Magnetic)]
        [InlineData(CameraMount.MobileJ4, 30, PickPlaceModel.Magnetic)]
        [InlineData(CameraMount.FixedDown, 0, PickPlaceModel.Magnetic)]
        [InlineData(CameraMount.FixedDown, 90, PickPlaceModel.Magnetic)]
        public async Task ToolCalibration_RecoversTheHiddenOffset(CameraMount mount, double imageAngle, PickPlaceModel pick)
        {
            var (robot, service, record) = Rig(mount, imageAngle, pick);

            var result = await service.CalibrateUncalibratedCameraTool(record, robot, CancellationToken.None);

            Assert.True(result.Success);
            // The recovered offset must be within 0.2 mm of the hidden one, and the next assertion
            // requires that the same values were written into record.Tool.
            Assert.Equal(robot.ToolX, result.ToolX, 0.2);
            Assert.Equal(robot.ToolY, result.ToolY, 0.2);
            Assert.Equal((result.ToolX, result.ToolY), (record.Tool.X, record.Tool.Y));
            // The pixel scales must match the simulated 0.05 mm per pixel to within 1e-4.
            Assert.Equal(robot.Scale, result.PixelScaleX, 1e-4);
            Assert.Equal(robot.Scale, result.PixelScaleY, 1e-4);
        }
    
        [Fact]
        public async Task ToolCalibration_FailsForAnUnsupportedMount_ADisconnectedRobot_OrADeclinedPrompt()
        {
            var (robot, service, record) = Rig(CameraMount.FixedDown, 30);
            // MobileDown_XYPlatform is expected to be refused by tool calibration.
            record.CameraMount = CameraMount.MobileDown_XYPlatform;
            Assert.False((await service.CalibrateUncalibratedCameraTool(record, robot, CancellationToken.None)).Success);

            record.CameraMount = CameraMount.FixedDown;
            // A disconnected simulated robot returns false from every motion, and each of the
            // three operations is expected to report failure.
            robot.IsConnected = false;
            Assert.False((await service.CalibrateUncalibratedCameraTool(record, robot, CancellationToken.None)).Success);
            Assert.False((await service.AutoNinePointCalibration(record, robot, CancellationToken.None)).Success);
            Assert.False((await service.ExecuteCalibrationValidation(record, robot, CancellationToken.None)).Success);

            robot.IsConnected = true;
            // A prompt answered with false must stop the run and leave record.Tool null.
            service.PromptPlaceCalibrationBlockCallback = () => Task.FromResult(false);
            Assert.False((await service.CalibrateUncalibratedCameraTool(record, robot, CancellationToken.None)).Success);
            Assert.Null(record.Tool);
        }

        /// <summary>工具标定 → 存入矩阵 → 九点标定</summary>
        private static async Task NinePointAfterToolRun(SimulatedRobot robot, CameraCalibrationService service, CalibrationInfo record)
        {
            var tool = await service.CalibrateUncalibratedCameraTool(record, robot, CancellationToken.None);
            Assert.True(tool.Success);
            record.RobotCameraRotationMatrix = tool.RobotCameraRotationMatrix.ToArray();
            (record.PixelScaleX, record.PixelScaleY) = (tool.PixelScaleX, tool.PixelScaleY);

            var nine = await service.AutoNinePointCalibration(record, robot, CancellationToken.None);

            Assert.True(nine.Success);
            Assert.Equal(9, record.CalibPoints.Count);
            Assert.Equal(robot.Scale, record.CalibrationResult.ScaleX, 1e-6);
            Assert.Equal(robot.Scale, record.CalibrationResult.ScaleY, 1e-6);
            // The expected rotation is -30 while the simulated image is turned +30°, so the fit is
            // expected to report the opposite sign.
            Assert.Equal(-30, record.CalibrationResult.Rotate, 1e-3);
        }

        [Fact]
        public async Task FixedDown_NinePointAndValidation_MapAPhotographedPixelToTheBlock()
        {
            var (robot, service, record) = Rig(CameraMount.FixedDown, 30);
            await NinePointAfterToolRun(robot, service, record);

            var check = await service.ExecuteCalibrationValidation(record, robot, CancellationToken.None);
            Assert.True(check.Success);
            foreach (var error in new[] { check.Result.MaxErrorValueX, check.Result.MinErrorValueX, check.Result.MaxErrorValueY,
                                          check.Result.MinErrorValueY, check.Result.RMSEX, check.Result.RMSEY })
                Assert.InRange(error, -0.01, 0.01);

            robot.SetBlockOnTable(305, 97, 12);
            var shot = robot.Capture();
            // No pose is passed for the fixed camera; the expected U is the negated image angle,
            // here -(12 + 30) = -42.
            var position = new CalibrationStore(".").ConvertPixelToPosition((shot.X, shot.Y, shot.Angle), null, record);
            Assert.Equal(305, position.X, 0.01);
            Assert.Equal(97, position.Y, 0.01);
            Assert.Equal(-shot.Angle, position.U);
        }

        [Fact]
        public async Task FixedUp_NinePoint_MapsAPhotographedPixelAndThePoseToTheGripperOffset()
        {
            var (robot, service, record) = Rig(CameraMount.FixedUp, 30);
            await NinePointAfterToolRun(robot, service, record);

            // Moves the flange to a new pose with U 40 and photographs the block from below.
            // Converting that pixel together with the pose is expected to give back the hidden
            // gripper offset (25, 15) within 0.2 mm.
            var pose = new RPoint { X = 281, Y = 93, Z = 10, U = 40 };
            await robot.CalibMotionAsync(pose);
            var shot = robot.Capture();
            var offset = new CalibrationStore(".").ConvertPixelToPosition(
                (shot.X, shot.Y, shot.Angle), new double[] { pose.X, pose.Y, pose.U }, record);
            Assert.Equal(robot.ToolX, offset.X, 0.2);
            Assert.Equal(robot.ToolY, offset.Y, 0.2);
        }

        [Theory]
        [InlineData(RobotBrand.Normal)]
        [InlineData(RobotBrand.Hanwha)]
        public async Task MobileJ4_NinePoint_MarksTheBlock_AndMapsAPhotographedPixelToIt(RobotBrand brand)
        {
            var (robot, service, record) = Rig(CameraMount.MobileJ4, 30);
            // Hanwha makes the simulation count U in the opposite direction, so this case checks
            // that the service and the conversion handle that brand.
            robot.Brand = brand;
            var tool = await service.CalibrateUncalibratedCameraTool(record, robot, CancellationToken.None);
            Assert.True(tool.Success);
            // Only the rotation matrix is copied here; unlike NinePointAfterToolRun, the pixel
            // scales are not.
            record.RobotCameraRotationMatrix = tool.RobotCameraRotationMatrix.ToArray();

            Assert.True((await service.AutoNinePointCalibration(record, robot, CancellationToken.None)).Success);
            Assert.Equal(292, record.MarkPoint.X, 0.2);
            Assert.Equal(79, record.MarkPoint.Y, 0.2);

            // The block moves to (295, 82) and the flange is shifted by (+1, -2) from the centre
            // point; converting the pixel with this pose and brand must find the block within 0.2
            // mm.
            robot.SetBlockOnTable(295, 82);
            var pose = new RPoint { X = record.CenterPoint.X + 1, Y = record.CenterPoint.Y - 2, Z = 10, U = record.CenterPoint.U };
            await robot.CalibMotionAsync(pose);
            var shot = robot.Capture();
            var position = new CalibrationStore(".").ConvertPixelToPosition(
                (shot.X, shot.Y, shot.Angle), new double[] { pose.X, pose.Y, pose.U }, record, brand);
            Assert.Equal(295, position.X, 0.2);
            Assert.Equal(82, position.Y, 0.2);
        }

        [Fact]
        public async Task NinePoint_OnTheSimulationBrand_FindsTheMatrixItself_AndSetsMarkPoint()
        {
            var (robot, service, record) = Rig(CameraMount.FixedUp, 30);
            // With this brand no tool run precedes nine-point, so the matrix must be found by the
            // nine-point run itself.
            robot.Brand = RobotBrand.VacuumSimulation;
            // Switching the output on first makes PlaceBlock grip the block at once, so it travels
            // with the flange.
            await robot.CalibOutIOAsync(true);
            robot.PlaceBlock();

            var nine = await service.AutoNinePointCalibration(record, robot, CancellationToken.None);

            Assert.True(nine.Success);
            var m = record.RobotCameraRotationMatrix;
            double a = 30 * Math.PI / 180;
            Assert.Equal(new[] { Math.Cos(a), -Math.Sin(a), Math.Sin(a), Math.Cos(a) },
                         new[] { m[0, 0], m[0, 1], m[1, 0], m[1, 1] }, new Near(1e-3));
            Assert.Equal((record.CenterPoint.X, record.CenterPoint.Y), (record.MarkPoint.X, record.MarkPoint.Y));
            // Moving back to the centre point carries the held block, which is expected to land on
            // the camera centre (300, 100) within 0.05 mm.
            await robot.CalibMotionAsync(record.CenterPoint);
            Assert.Equal(300, robot.BlockX, 0.05);
            Assert.Equal(100, robot.BlockY, 0.05);
            Assert.Equal(robot.Scale, nine.CalibrationResult.ScaleX, 1e-6);
        }

        /// <summary>
        /// GetHashCode returns a constant, so hashing never separates two values that Equals treats
        /// as near; the sequence assertion relies only on Equals.
        /// </summary>
        private sealed class Near(double tolerance) : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) <= tolerance;
            public int GetHashCode(double value) => 0;
        }
    }
}
