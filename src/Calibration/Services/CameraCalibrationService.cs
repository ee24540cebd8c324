using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using MathNet.Numerics.LinearAlgebra;
using OpenCvSharp;
using BelreTo.Robot.Core;
using BelreTo.Robot.Interfaces;
using BelreTo.Robot.Models;
using BelreTo.Robot.Models.Robot;
using BelreTo.Robot.Enums;
using BelreTo.Vision.Calibration.Models;
using BelreTo.Vision.Calibration.Enums;

namespace BelreTo.Vision.Calibration.Services
{
    /// <summary>
    /// 相机标定服务 - 纯业务逻辑，不依赖任何UI框架
    /// </summary>
    public class CameraCalibrationService
    {
        /// <summary>
        /// 拍照+处理回调。由外部注入，返回 (成功, X, Y, Angle, width, height)。
        /// </summary>
        public Func<Task<(bool Success, double X, double Y, double Angle, int width, int height)>>? CaptureAndProcessCallback { get; set; }

        /// <summary>
        /// 标定块放置提示回调。UI 层实现此回调以显示确认对话框。
        /// 参数为异步回调，返回 true 继续，false 取消。
        /// </summary>
        public Func<Task<bool>>? PromptPlaceCalibrationBlockCallback { get; set; }

        /// <summary>
        /// Builds a grid pose from a 2-vector: only X and Y come from p, narrowed to float, while
        /// Z, U, V, W, Hand, Local and Tool are copied from the template. Every grid point
        /// therefore keeps the centre pose's height, orientation and frames.
        /// </summary>
        private static RPoint MakePoint(int number, Vector<double> p, RPoint template) => new()
        {
            Number = number,
            X = (float)p[0],
            Y = (float)p[1],
            Z = template.Z,
            U = template.U,
            V = template.V,
            W = template.W,
            Hand = template.Hand,
            Local = template.Local,
            Tool = template.Tool,
        };

        /// <summary>
        /// 放置块的提示：通过回调通知 UI 层弹出确认对话框
        /// </summary>
        private async Task<bool> PromptPlaceBlockAsync()
        {
            if (PromptPlaceCalibrationBlockCallback == null)
                return true; // 无回调则默认继续
            // A false answer from the UI makes each caller return its failure tuple before it
            // starts any calibration motion that follows the prompt.
            return await PromptPlaceCalibrationBlockCallback();
        }

        /// <summary>
        /// Tool calibration with a fixed camera looking down. The block is photographed with the
        /// robot at HomePoint, carried from CenterPoint to RobotU (the same XY with U turned by
        /// Angle), and photographed again. The robot then corrects RobotU's XY, up to ten times,
        /// until the block lands within 1 px of its first image position. The tool offset is then
        /// computed from the CenterPoint pose and the corrected RobotU pose.
        /// </summary>
        public async Task<(bool Success, Matrix<double>? RobotCameraRotationMatrix, double ToolX, double ToolY, double PixelScaleX, double PixelScaleY)> CalibrateFixedDownCameraTool(CalibrationInfo calibrationInfo, IRobot robot, CancellationToken cancellationToken)
        {
            // These stay zero until the identification step succeeds, and are returned only on
            // success.
            double PixelScaleX = 0, PixelScaleY = 0;
            // 移动到HOME位置
            bool isSuccess = await robot.CalibMotionAsync(calibrationInfo.HomePoint);
            // Every failure or cancellation in this method returns Success false with a null
            // matrix and zeros, so callers must test Success before reading the other fields.
            if (!isSuccess) return (false, null, 0, 0, 0, 0);
            if (cancellationToken.IsCancellationRequested)
                return (false, null, 0, 0, 0, 0);
            // With Vacuum the output is switched on before the placement prompt; with any other
            // model it is switched off. With Magnetic it is switched on again after the user
            // confirms.
            if (calibrationInfo.Pick.PickPlaceModel == PickPlaceModel.Vacuum) // 吸料
            {
                await robot.CalibOutIOAsync(true);
            }
            else
            {
                await robot.CalibOutIOAsync(false);
            }
            if (!await PromptPlaceBlockAsync())
                return (false, null, 0, 0, 0, 0);
            if (calibrationInfo.Pick.PickPlaceModel == PickPlaceModel.Magnetic) // 吸料
            {
                await robot.CalibOutIOAsync(true);
            }

            //自动识别机械臂与图像旋转矩阵
            var autoIdentifyResult = await AutoIdentifyRobotCameraRotationMatrix(calibrationInfo, robot, cancellationToken);
            if (!autoIdentifyResult.Success)
                return (false, null, 0, 0, 0, 0);

            PixelScaleX = autoIdentifyResult.PixelScaleX;
            PixelScaleY = autoIdentifyResult.PixelScaleY;
            Matrix<double> RobotCameraRotationMatrix = autoIdentifyResult.Matrix; //机械臂与图像旋转矩阵
            // 拍照(获取标定目标在图像中的坐标)
            var photoResult = await CaptureAndProcessCallback!();
            if (!photoResult.Success)
                return (false, null, 0, 0, 0, 0);
            PointF P0 = new((float)photoResult.X, (float)photoResult.Y);
            // RobotU is a clone, so adding Angle to its U and later correcting its XY leave
            // calibrationInfo.CenterPoint unchanged for the tool calculation.
            RPoint RobotU = calibrationInfo.CenterPoint.Clone();
            RobotU.U += (float)calibrationInfo.Angle;
            // 移动到Center
            isSuccess = await robot.CalibMotionAsync(calibrationInfo.CenterPoint);
            if (!isSuccess) return (false, null, 0, 0, 0, 0);
            if (cancellationToken.IsCancellationRequested)
                return (false, null, 0, 0, 0, 0);
            // 下降
            await robot.CalibOutIOAsync(true);
            // 移动到U
            isSuccess = await robot.CalibMotionAsync(RobotU);
            if (!isSuccess) return (false, null, 0, 0, 0, 0);
            if (cancellationToken.IsCancellationRequested)
                return (false, null, 0, 0, 0, 0);
            // 拔起
            await robot.CalibOutIOAsync(false);

            // 返回Home
            isSuccess = await robot.CalibMotionAsync(calibrationInfo.HomePoint);
            if (!isSuccess) return (false, null, 0, 0, 0, 0);
            if (cancellationToken.IsCancellationRequested)
                return (false, null, 0, 0, 0, 0);
            // 拍照
            photoResult = await CaptureAndProcessCallback!();
            if (!photoResult.Success)
                return (false, null, 0, 0, 0, 0);
            // curPixel is the block's position after the rotation; any difference from P0 is what
            // the loop below has to remove.
            PointF curPixel = new((float)photoResult.X, (float)photoResult.Y);
            bool IsFinish = false;
            // Each pass converts the pixel error into a robot move. Example: P0 = (500, 400),
            // curPixel = (510, 400) and PixelScaleX = 0.05 give an offset of (-0.5, 0) along the
            // image axes. The inverse matrix then turns that offset into a robot X/Y step, which
            // is added to RobotU.
            for (int i = 0; i < 10; i++)
            {
                double offsetx = (P0.X - curPixel.X) * PixelScaleX;
                double offsety = (P0.Y - curPixel.Y) * PixelScaleY;
                // The matrix from CalculateImageRotationMatrix has the image directions of robot
                // +X and +Y as its columns, so its inverse maps an image-axis offset back to robot
                // axes.
                var pos = RobotCameraRotationMatrix.Inverse() * Vector<double>.Build.Dense([offsetx, offsety]);
                // The block still sits at the previous RobotU. The robot goes there, switches the
                // output on, moves to the corrected XY, switches it off and returns Home, so the
                // next photo shows the block without the robot in the way.
                isSuccess = await robot.CalibMotionAsync(RobotU);
                if (!isSuccess) return (false, null, 0, 0, 0, 0);
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, 0, 0, 0, 0);
                await robot.CalibOutIOAsync(true);
                RobotU.X += (float)pos[0];
                RobotU.Y += (float)pos[1];
                isSuccess = await robot.CalibMotionAsync(RobotU);
                if (!isSuccess) return (false, null, 0, 0, 0, 0);
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, 0, 0, 0, 0);
                // 拔起
                await robot.CalibOutIOAsync(false);
                isSuccess = await robot.CalibMotionAsync(calibrationInfo.HomePoint);
                if (!isSuccess) return (false, null, 0, 0, 0, 0);
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, 0, 0, 0, 0);
                photoResult = await CaptureAndProcessCallback!();
                if (!photoResult.Success)
                    return (false, null, 0, 0, 0, 0);
                curPixel = new((float)photoResult.X, (float)photoResult.Y);
                // From here the offsets are raw pixels, used only for the under-1-pixel test. The
                // next pass recomputes them with the pixel scales.
                offsetx = P0.X - curPixel.X;
                offsety = P0.Y - curPixel.Y;
                // On convergence the robot goes back to the final RobotU, switches the output on
                // and returns Home. If ten passes never get within 1 px in both axes, IsFinish
                // stays false and the method fails.
                if (Math.Abs(offsetx) < 1 && Math.Abs(offsety) < 1)
                {
                    // 移动到xyu
                    isSuccess = await robot.CalibMotionAsync(RobotU);
                    if (!isSuccess) return (false, null, 0, 0, 0, 0);
                    if (cancellationToken.IsCancellationRequested)
                        return (false, null, 0, 0, 0, 0);
                    await robot.CalibOutIOAsync(true);
                    isSuccess = await robot.CalibMotionAsync(calibrationInfo.HomePoint);
                    if (!isSuccess) return (false, null, 0, 0, 0, 0);
                    IsFinish = true;
                    break;
                }
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, 0, 0, 0, 0);
            }

            // p0 and p1 are two flange positions with the block at the same image point and U
            // differing by Angle. ComputeTool derives the tool's X and Y from these two poses.
            if (IsFinish)
            {
                // 计算工具偏移
                Vector<double> p0 = Vector<double>.Build.Dense(new double[] { calibrationInfo.CenterPoint.X, calibrationInfo.CenterPoint.Y });
                Vector<double> p1 = Vector<double>.Build.Dense(new double[] { RobotU.X, RobotU.Y });
                ToolCoord toolCoord = new();
                double u1 = calibrationInfo.CenterPoint.U;
                double u2 = RobotU.U;
                // 相对计算
                if (robot.Brand == RobotBrand.Hanwha)
                {
                    // For the brand tested above, both U angles are negated before use. The same
                    // sign rule is applied wherever this file hands a U angle to ToolCoord.
                    u1 *= -1;
                    u2 *= -1;
                }
                toolCoord.ComputeTool(p0, p1, u1, u2);
                // A Tool object is created when missing. Only its X and Y are written, and the
                // returned ToolX/ToolY are read back from it.
                calibrationInfo.Tool ??= new RobotTool();
                calibrationInfo.Tool.X = toolCoord.X;
                calibrationInfo.Tool.Y = toolCoord.Y;
                return (true, RobotCameraRotationMatrix, calibrationInfo.Tool.X, calibrationInfo.Tool.Y, PixelScaleX, PixelScaleY);
            }
            else
                return (false, null, 0, 0, 0, 0);
        }
        /// <summary>
        /// Tool calibration for a camera moving with the arm. The mark is centred in the image and
        /// CenterPoint's X/Y are overwritten with that pose. The robot then turns U by Angle,
        /// re-centres the mark, and computes the tool offset from the two centred poses.
        /// </summary>
        public async Task<(bool Success, Matrix<double>? RobotCameraRotationMatrix, double ToolX, double ToolY, double PixelScaleX, double PixelScaleY)> CalibrateJ4MovingDownCameraTool(CalibrationInfo calibrationInfo, IRobot robot, CancellationToken cancellationToken)
        {
            double PixelScaleX = 0, PixelScaleY = 0;

            // 1. 移动到标定中心点
            bool isSuccess = await robot.CalibMotionAsync(calibrationInfo.CenterPoint);
            if (!isSuccess) return (false, null, 0, 0, 0, 0);

            // 2. 自动识别机械臂与图像旋转矩阵
            var autoIdentifyResult = await AutoIdentifyRobotCameraRotationMatrix(calibrationInfo, robot, cancellationToken);
            if (!autoIdentifyResult.Success)
                return (false, null, 0, 0, 0, 0);

            PixelScaleX = autoIdentifyResult.PixelScaleX;
            PixelScaleY = autoIdentifyResult.PixelScaleY;
            Matrix<double> RobotCameraRotationMatrix = autoIdentifyResult.Matrix;

            // 3. 自动调整机械臂位置，使标定块中心与图像中心重合，并赋值给指定中心点
            var autoMoveResult = await AutoMoveRobotToImageCenter(robot, RobotCameraRotationMatrix, PixelScaleX, PixelScaleY, cancellationToken);
            if (!autoMoveResult.Success)
                return (false, null, 0, 0, 0, 0);
            // This writes into the caller's CalibrationInfo, so CenterPoint stays at the centred
            // pose after this method returns, whether or not later steps succeed.
            calibrationInfo.CenterPoint.X = (float)autoMoveResult.AdjustedX;
            calibrationInfo.CenterPoint.Y = (float)autoMoveResult.AdjustedY;

            // 4. 计算Robot_U=中心物理坐标+Angle
            RPoint RobotU = calibrationInfo.CenterPoint.Clone();
            // U is offset from the centred pose; only X/Y will be replaced after re-centring, so
            // the two poses differ in U by exactly Angle.
            RobotU.U += (float)calibrationInfo.Angle;
            isSuccess = await robot.CalibMotionAsync(RobotU, RobotU.Z);
            if (!isSuccess) return (false, null, 0, 0, 0, 0);
            if (cancellationToken.IsCancellationRequested)
                return (false, null, 0, 0, 0, 0);

            // 5. 拍照
            var photoResult = await CaptureAndProcessCallback!();
            if (!photoResult.Success)
                return (false, null, 0, 0, 0, 0);

            // 6. 自动调整机械臂位置，使标定块中心与图像中心重合
            autoMoveResult = await AutoMoveRobotToImageCenter(robot, RobotCameraRotationMatrix, PixelScaleX, PixelScaleY, cancellationToken);
            if (!autoMoveResult.Success)
                return (false, null, 0, 0, 0, 0);

            // 4. 计算Robot_U=中心物理坐标+Angle
            RobotU.X = (float)autoMoveResult.AdjustedX;
            RobotU.Y = (float)autoMoveResult.AdjustedY;

            // 7. 计算工具偏移
            Vector<double> p0 = Vector<double>.Build.Dense(new double[] { calibrationInfo.CenterPoint.X, calibrationInfo.CenterPoint.Y });
            Vector<double> p1 = Vector<double>.Build.Dense(new double[] { RobotU.X, RobotU.Y });
            ToolCoord toolCoord = new();
            double u1 = calibrationInfo.CenterPoint.U;
            double u2 = RobotU.U;
            // 相对计算
            if (robot.Brand == RobotBrand.Hanwha)
            {
                u1 *= -1;
                u2 *= -1;
            }
            toolCoord.ComputeTool(p0, p1, u1, u2);
            calibrationInfo.Tool ??= new RobotTool();
            calibrationInfo.Tool.X = toolCoord.X;
            calibrationInfo.Tool.Y = toolCoord.Y;
            return (true, RobotCameraRotationMatrix, calibrationInfo.Tool.X, calibrationInfo.Tool.Y, PixelScaleX, PixelScaleY);
        }
        /// <summary>
        /// Tool calibration for a fixed camera looking up, with the block held by the robot. It
        /// uses the same output and prompt sequence as the fixed-down routine. After that it runs
        /// the same steps as the J4 routine: identify the axes, centre the block in the image and
        /// save that pose as CenterPoint, turn U by Angle, re-centre, and compute the tool offset.
        /// </summary>
        public async Task<(bool Success, Matrix<double>? RobotCameraRotationMatrix, double ToolX, double ToolY, double PixelScaleX, double PixelScaleY)> CalibrateFixedUpCameraTool(CalibrationInfo calibrationInfo, IRobot robot, CancellationToken cancellationToken)
        {
            double PixelScaleX = 0, PixelScaleY = 0;

            // 1. 移动到标定中心点
            bool isSuccess = await robot.CalibMotionAsync(calibrationInfo.CenterPoint);
            if (!isSuccess) return (false, null, 0, 0, 0, 0);

            // The output is set before the prompt (on for Vacuum, off otherwise) and switched on
            // afterwards for Magnetic, so the robot holds the block during the steps that follow.
            if (calibrationInfo.Pick.PickPlaceModel == PickPlaceModel.Vacuum) // 吸料
            {
                await robot.CalibOutIOAsync(true);
            }
            else
            {
                await robot.CalibOutIOAsync(false);
            }
            if (!await PromptPlaceBlockAsync())
                return (false, null, 0, 0, 0, 0);
            if (calibrationInfo.Pick.PickPlaceModel == PickPlaceModel.Magnetic) // 吸料
            {
                await robot.CalibOutIOAsync(true);
            }
            // 2. 自动识别机械臂与图像旋转矩阵
            var autoIdentifyResult = await AutoIdentifyRobotCameraRotationMatrix(calibrationInfo, robot, cancellationToken);
            if (!autoIdentifyResult.Success)
                return (false, null, 0, 0, 0, 0);

            PixelScaleX = autoIdentifyResult.PixelScaleX;
            PixelScaleY = autoIdentifyResult.PixelScaleY;
            Matrix<double> RobotCameraRotationMatrix = autoIdentifyResult.Matrix;

            // 3. 自动调整机械臂位置，使标定块中心与图像中心重合，并赋值给指定中心点
            var autoMoveResult = await AutoMoveRobotToImageCenter(robot, RobotCameraRotationMatrix, PixelScaleX, PixelScaleY, cancellationToken);
            if (!autoMoveResult.Success)
                return (false, null, 0, 0, 0, 0);
            // Changes the caller's CenterPoint to the centred pose. The tool calculation below
            // uses this updated point as p0.
            calibrationInfo.CenterPoint.X = (float)autoMoveResult.AdjustedX;
            calibrationInfo.CenterPoint.Y = (float)autoMoveResult.AdjustedY;

            // 3. 计算Robot_U=中心物理坐标+Angle
            RPoint RobotU = calibrationInfo.CenterPoint.Clone();
            RobotU.U += (float)calibrationInfo.Angle;
            isSuccess = await robot.CalibMotionAsync(RobotU, RobotU.Z);
            if (!isSuccess) return (false, null, 0, 0, 0, 0);
            if (cancellationToken.IsCancellationRequested)
                return (false, null, 0, 0, 0, 0);

            // 4. 拍照
            var photoResult = await CaptureAndProcessCallback!();
            if (!photoResult.Success)
                return (false, null, 0, 0, 0, 0);

            // 5. 自动调整机械臂位置，使标定块中心与图像中心重合
            autoMoveResult = await AutoMoveRobotToImageCenter(robot, RobotCameraRotationMatrix, PixelScaleX, PixelScaleY, cancellationToken);
            if (!autoMoveResult.Success)
                return (false, null, 0, 0, 0, 0);
            // 3. 计算Robot_U=中心物理坐标+Angle
            RobotU.X = (float)autoMoveResult.AdjustedX;
            RobotU.Y = (float)autoMoveResult.AdjustedY;

            // 7. 计算工具偏移
            Vector<double> p0 = Vector<double>.Build.Dense(new double[] { calibrationInfo.CenterPoint.X, calibrationInfo.CenterPoint.Y });
            Vector<double> p1 = Vector<double>.Build.Dense(new double[] { RobotU.X, RobotU.Y });
            ToolCoord toolCoord = new();
            double u1 = calibrationInfo.CenterPoint.U;
            double u2 = RobotU.U;
            // 相对计算
            if (robot.Brand == RobotBrand.Hanwha)
            {
                u1 *= -1;
                u2 *= -1;
            }
            toolCoord.ComputeTool(p0, p1, u1, u2);
            calibrationInfo.Tool ??= new RobotTool();
            calibrationInfo.Tool.X = toolCoord.X;
            calibrationInfo.Tool.Y = toolCoord.Y;
            return (true, RobotCameraRotationMatrix, calibrationInfo.Tool.X, calibrationInfo.Tool.Y, PixelScaleX, PixelScaleY);
        }

        /// <summary>
        /// Entry point for tool calibration. It rejects a null info, a null robot or a disconnected
        /// robot. It sends the motion and pick parameters with CalibParameAsync before any motion,
        /// then runs the routine for FixedDown, FixedUp or MobileJ4. Any other mount, for example
        /// MobileDown_XYPlatform, returns failure without moving.
        /// </summary>
        public async Task<(bool Success, Matrix<double>? RobotCameraRotationMatrix, double ToolX, double ToolY, double PixelScaleX, double PixelScaleY)> CalibrateUncalibratedCameraTool(CalibrationInfo? calibrationInfo, IRobot? robot, CancellationToken cancellationToken)
        {
            if (calibrationInfo == null)
                return (false, null, 0, 0, 0, 0);
            if (robot == null || !robot.IsConnected)
            {
                return (false, null, 0, 0, 0, 0);
            }
            await robot.CalibParameAsync(calibrationInfo.Pick, calibrationInfo.Speed, calibrationInfo.Accel, calibrationInfo.Power, calibrationInfo.WaitSuction, calibrationInfo.WaitBlow);
            (bool Success, Matrix<double>? RobotCameraRotationMatrix, double ToolX, double ToolY, double PixelScaleX, double PixelScaleY) calibresult;
            if (calibrationInfo.CameraMount == CameraMount.FixedDown)
            {
                calibresult = await CalibrateFixedDownCameraTool(calibrationInfo, robot, cancellationToken);
            }
            else if (calibrationInfo.CameraMount == CameraMount.FixedUp)
            {
                calibresult = await CalibrateFixedUpCameraTool(calibrationInfo, robot, cancellationToken);
            }
            else if (calibrationInfo.CameraMount == CameraMount.MobileJ4)
            {
                calibresult = await CalibrateJ4MovingDownCameraTool(calibrationInfo, robot, cancellationToken);
            }
            else
            {
                return (false, null, 0, 0, 0, 0);
            }
            // The result is repacked so that every failure reaches the caller in the same all-zero
            // form.
            if (!calibresult.Success)
            {
                return (false, null, 0, 0, 0, 0);
            }
            return (true, calibresult.RobotCameraRotationMatrix, calibresult.ToolX, calibresult.ToolY, calibresult.PixelScaleX, calibresult.PixelScaleY);
        }

        /// <summary>
        /// Learns the image direction of robot X and Y and the pixel scale from three photos. P0 is
        /// taken at the starting pose, P1 after a +X step of Height/3 and P2 after a +Y step of the
        /// same size, and the block or camera is then returned to the start. With FixedDown the
        /// robot carries the block between positions and goes Home for each photo; other mounts
        /// move and photograph in place.
        /// </summary>
        public async Task<(bool Success, Matrix<double>? Matrix, double PixelScaleX, double PixelScaleY)> AutoIdentifyRobotCameraRotationMatrix(CalibrationInfo calibrationInfo, IRobot robot, CancellationToken cancellationToken)
        {
            // Example: Height 60 gives steps of 20 robot units along X and along Y.
            float distance = (float)calibrationInfo.Height / 3f;
            bool isSuccess;
            if (calibrationInfo.CameraMount == CameraMount.FixedDown)
            {
                isSuccess = await robot.CalibMotionAsync(calibrationInfo.CenterPoint);
                if (!isSuccess) return (false, null, 0, 0);
                await robot.CalibOutIOAsync(false);
            }
            else
            {
                isSuccess = await robot.CalibMotionAsync(calibrationInfo.CenterPoint, calibrationInfo.CenterPoint.Z);
                if (!isSuccess) return (false, null, 0, 0);
            }
            // The steps are taken from the pose the robot actually reports after the move, not
            // from CenterPoint. All three poses share its Z and orientation.
            RPoint RobotP0 = await robot.GetRobotPosAsync();
            RPoint RobotP1 = RobotP0.Clone();
            RPoint RobotP2 = RobotP0.Clone();
            RobotP1.X += distance;
            RobotP2.Y += distance;
            if (calibrationInfo.CameraMount == CameraMount.FixedDown)
            {
                isSuccess = await robot.CalibMotionAsync(calibrationInfo.HomePoint);
                if (!isSuccess) return (false, null, 0, 0);
            }
            var result = await CaptureAndProcessCallback!();
            if (!result.Success)
                return (false, null, 0, 0);
            PointF P0 = new((float)result.X, (float)result.Y);
            if (calibrationInfo.CameraMount == CameraMount.FixedDown)
            {
                // The block sits at RobotP0. The robot picks it up there (output on), sets it down
                // at RobotP1 (output off) and leaves for Home before the next photo. The two
                // blocks below repeat this from P1 to P2 and from P2 back to P0.
                isSuccess = await robot.CalibMotionAsync(RobotP0);
                if (!isSuccess) return (false, null, 0, 0);
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, 0, 0);
                await robot.CalibOutIOAsync(true);
                isSuccess = await robot.CalibMotionAsync(RobotP1);
                if (!isSuccess) return (false, null, 0, 0);
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, 0, 0);
                await robot.CalibOutIOAsync(false);
                isSuccess = await robot.CalibMotionAsync(calibrationInfo.HomePoint);
                if (!isSuccess) return (false, null, 0, 0);
            }
            else
            {
                isSuccess = await robot.CalibMotionAsync(RobotP1, RobotP1.Z);
                if (!isSuccess) return (false, null, 0, 0);
            }
            if (cancellationToken.IsCancellationRequested)
                return (false, null, 0, 0);
            // 拍照
            result = await CaptureAndProcessCallback!();
            if (!result.Success)
                return (false, null, 0, 0);
            PointF P1 = new((float)result.X, (float)result.Y);
            if (calibrationInfo.CameraMount == CameraMount.FixedDown)
            {
                isSuccess = await robot.CalibMotionAsync(RobotP1);
                if (!isSuccess) return (false, null, 0, 0);
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, 0, 0);
                await robot.CalibOutIOAsync(true);
                isSuccess = await robot.CalibMotionAsync(RobotP2);
                if (!isSuccess) return (false, null, 0, 0);
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, 0, 0);
                await robot.CalibOutIOAsync(false);
                isSuccess = await robot.CalibMotionAsync(calibrationInfo.HomePoint);
                if (!isSuccess) return (false, null, 0, 0);
            }
            else
            {
                isSuccess = await robot.CalibMotionAsync(RobotP2, RobotP2.Z);
                if (!isSuccess) return (false, null, 0, 0);
            }
            if (cancellationToken.IsCancellationRequested)
                return (false, null, 0, 0);
            // 拍照
            result = await CaptureAndProcessCallback!();
            if (!result.Success)
                return (false, null, 0, 0);
            PointF P2 = new((float)result.X, (float)result.Y);
            if (calibrationInfo.CameraMount == CameraMount.FixedDown)
            {
                isSuccess = await robot.CalibMotionAsync(RobotP2);
                if (!isSuccess) return (false, null, 0, 0);
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, 0, 0);
                await robot.CalibOutIOAsync(true);
                isSuccess = await robot.CalibMotionAsync(RobotP0);
                if (!isSuccess) return (false, null, 0, 0);
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, 0, 0);
                await robot.CalibOutIOAsync(false);
                isSuccess = await robot.CalibMotionAsync(calibrationInfo.HomePoint);
                if (!isSuccess) return (false, null, 0, 0);
            }
            else
            {
                isSuccess = await robot.CalibMotionAsync(RobotP0, RobotP0.Z);
                if (!isSuccess) return (false, null, 0, 0);
            }
            if (cancellationToken.IsCancellationRequested)
                return (false, null, 0, 0);
            // M comes only from the directions of the two pixel shifts. The scales below come from
            // their lengths, so the matrix itself carries no scale.
            var M = CalculateImageRotationMatrix(P0, P1, P2);
            var P10 = Vector<double>.Build.Dense(new double[] { P1.X, P1.Y }) - Vector<double>.Build.Dense(new double[] { P0.X, P0.Y });
            var P20 = Vector<double>.Build.Dense(new double[] { P2.X, P2.Y }) - Vector<double>.Build.Dense(new double[] { P0.X, P0.Y });
            // Scale in robot units per pixel: the known robot step over the length of the pixel
            // shift it caused, X from the +X move and Y from the +Y move. Example: distance 20
            // with P1-P0 = (100, 0) gives PixelScaleX = 0.2, whatever the image rotation.
            var PixelScaleX = distance / P10.L2Norm();
            var PixelScaleY = distance / P20.L2Norm();
            return (true, M, PixelScaleX, PixelScaleY);
        }
        /// <summary>
        /// Builds an orthonormal 2x2 matrix from three pixel positions using one Gram-Schmidt step.
        /// l is the unit vector from P0 to P1. p is the part of P2 - P0 perpendicular to l, scaled
        /// to unit length. Example: P0 = (0,0), P1 = (0,10), P2 = (-10,0) gives l = (0,1) and p =
        /// (-1,0), a 90° rotation. With P2 = (10,0), p = (1,0) and the determinant is -1, a
        /// mirrored layout. If P1 equals P0, or P2 lies on the line through P0 and P1, a norm is
        /// zero and the entries become NaN.
        /// </summary>
        public Matrix<double> CalculateImageRotationMatrix(PointF P0, PointF P1, PointF P2)
        {
            var c = Vector<double>.Build.Dense(new double[] { P0.X, P0.Y });
            var e = Vector<double>.Build.Dense(new double[] { P1.X, P1.Y });
            var k = Vector<double>.Build.Dense(new double[] { P2.X, P2.Y });

            var l = (e - c) / (e - c).L2Norm();

            // Removing l's component before normalising makes the second column exactly
            // perpendicular to the first, even if the measured shifts are not at 90°.
            var p = (k - c - l.DotProduct(k - c) * l) / (k - c - l.DotProduct(k - c) * l).L2Norm();

            return Matrix<double>.Build.DenseOfColumnVectors(new[] { l, p });
        }
        /// <summary>
        /// Drives the robot until the target's pixel is within 1 px of the image centre in both
        /// axes, for at most ten moves. Each move adds the scaled pixel error, mapped through the
        /// inverse axis matrix, to the pose. On success it reports the X, Y and U the robot returns
        /// after the last move; otherwise it returns Success false with default values.
        /// </summary>
        public async Task<(bool Success, double AdjustedX, double AdjustedY, double Angle)> AutoMoveRobotToImageCenter(IRobot robot, Matrix<double> matrix, double PixelScaleX, double PixelScaleY, CancellationToken cancellationToken)
        {
            bool IsFinish = false;
            // 拍照
            var result = await CaptureAndProcessCallback!();
            if (!result.Success)
                return (false, default, default, default);
            PointF curPixel = new((float)result.X, (float)result.Y);
            // Integer division picks the centre pixel. Example: a 1279 x 960 image gives (639,
            // 480).
            PointF P0 = new(result.width / 2, result.height / 2);
            // The pose is read once and corrections are added to this copy, so the target is the
            // sum of all steps from the starting pose, not from freshly read positions.
            RPoint curpos = robot.GetRobotPos();
            for (int i = 0; i < 10; i++)
            {
                double offsetx = (P0.X - curPixel.X) * PixelScaleX;
                double offsety = (P0.Y - curPixel.Y) * PixelScaleY;
                var pos = matrix.Inverse() * Vector<double>.Build.Dense([offsetx, offsety]);
                curpos.X += (float)pos[0];
                curpos.Y += (float)pos[1];
                var isSuccess = await robot.CalibMotionAsync(curpos, curpos.Z);
                if (!isSuccess) return (false, default, default, default);
                result = await CaptureAndProcessCallback!();
                if (!result.Success)
                    return (false, default, default, default);
                curPixel = new((float)result.X, (float)result.Y);
                offsetx = P0.X - curPixel.X;
                offsety = P0.Y - curPixel.Y;
                // The stop test uses raw pixel errors. Cancellation is only checked after each
                // move and photo, so a move in progress always finishes first.
                if (Math.Abs(offsetx) < 1 && Math.Abs(offsety) < 1)
                {
                    IsFinish = true;
                    break;
                }
                if (cancellationToken.IsCancellationRequested)
                    return (false, default, default, default);
            }
            if (IsFinish)
            {
                RPoint finalPos = robot.GetRobotPos();
                return (true, finalPos.X, finalPos.Y, finalPos.U);
            }
            else return (false, default, default, default);
        }
        /// <summary>
        /// Nine-point pixel-to-robot calibration. A 3x3 grid of offsets is mapped from image axes
        /// to robot axes around CenterPoint, and each point is visited and photographed. An affine
        /// fit with RANSAC turns pixels into robot coordinates, and the method derives scale,
        /// rotation, shear and residual errors from it. The matrix, the point pairs and the
        /// CalibrationResult are written into calibrationInfo as well as returned.
        /// </summary>
        public async Task<(bool Success, Matrix<double>? Matrix, RobotPixelPoint[]? RobotPixelPoints, CalibrationResult? CalibrationResult)> AutoNinePointCalibration(CalibrationInfo calibrationInfo, IRobot robot, CancellationToken cancellationToken)
        {
            if (calibrationInfo == null) return (false, null, null, null);
            if (robot == null || !robot.IsConnected)
            {
                return (false, null, null, null);
            }
            double IntervalX = calibrationInfo.Width / 2;
            double IntervalY = calibrationInfo.Height / 2;
            // The grid is visited in a snake order: the -Y row left to right, the middle row right
            // to left, then the +Y row left to right. Each step therefore goes to a neighbour, and
            // index 4 is the centre.
            Vector<double>[] grid = new Vector<double>[]
            {
                Vector<double>.Build.Dense(new double[] { -IntervalX, -IntervalY }),
                Vector<double>.Build.Dense(new double[] { 0, -IntervalY }),
                Vector<double>.Build.Dense(new double[] { IntervalX, -IntervalY }),
                Vector<double>.Build.Dense(new double[] { IntervalX, 0 }),
                Vector<double>.Build.Dense(new double[] { 0, 0 }),
                Vector<double>.Build.Dense(new double[] { -IntervalX, 0 }),
                Vector<double>.Build.Dense(new double[] { -IntervalX, IntervalY }),
                Vector<double>.Build.Dense(new double[] { 0, IntervalY }),
                Vector<double>.Build.Dense(new double[] { IntervalX, IntervalY })
            };
            await robot.CalibParameAsync(calibrationInfo.Pick, calibrationInfo.Speed, calibrationInfo.Accel, calibrationInfo.Power, calibrationInfo.WaitSuction, calibrationInfo.WaitBlow);
            // 计算绝对位置
            Vector<double> P0 = Vector<double>.Build.Dense(new double[] { calibrationInfo.CenterPoint.X, calibrationInfo.CenterPoint.Y });
            // Only this brand re-identifies the axis matrix and re-centres here. For every other
            // brand, calibrationInfo.RobotCameraRotationMatrix must already hold a 2x2 array from
            // earlier work.
            if (robot.Brand == RobotBrand.VacuumSimulation)
            {
                bool isSuccess = await robot.CalibMotionAsync(calibrationInfo.CenterPoint);
                if (!isSuccess) return (false, null, null, null);
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, null, null);
                var autoIdentifyResult = await AutoIdentifyRobotCameraRotationMatrix(calibrationInfo, robot, cancellationToken);
                if (!autoIdentifyResult.Success)
                    return (false, null, null, null);

                var autoMoveResult = await AutoMoveRobotToImageCenter(robot, autoIdentifyResult.Matrix, autoIdentifyResult.PixelScaleX, autoIdentifyResult.PixelScaleY, cancellationToken);
                if (!autoMoveResult.Success)
                    return (false, null, null, null);

                calibrationInfo.CenterPoint.X = (float)autoMoveResult.AdjustedX;
                calibrationInfo.CenterPoint.Y = (float)autoMoveResult.AdjustedY;
                if (calibrationInfo.CameraMount != CameraMount.MobileDown_XYPlatform)
                {
                    calibrationInfo.MarkPoint = calibrationInfo.CenterPoint.Clone();
                }
                calibrationInfo.RobotCameraRotationMatrix = autoIdentifyResult.Matrix.ToArray();
            }
            Matrix<double> RobotCameraRotationMatrix = Matrix<double>.Build.DenseOfArray(calibrationInfo.RobotCameraRotationMatrix);
            List<RPoint> rPoints = new();
            for (int i = 0; i < grid.Length; i++)
            {
                // Example: with the identity matrix, Width 40 and CenterPoint (100, 200), grid
                // point 1 becomes robot (80, 180).
                Vector<double> p = RobotCameraRotationMatrix.Inverse() * grid[i] + P0;
                rPoints.Add(MakePoint(i + 1, p, calibrationInfo.CenterPoint));
            }

            List<PointF> PixelPoslist = new();
            // CalibPoints is created or emptied, so after this run it holds only this run's
            // points, numbered 1 to 9.
            if (calibrationInfo.CalibPoints == null)
            {
                calibrationInfo.CalibPoints = new ObservableCollection<RobotPixelPoint>();
            }
            else
            {
                calibrationInfo.CalibPoints.Clear();
            }
            // For a J4 camera, MarkPoint becomes CenterPoint with its X/Y replaced by the
            // tool-transformed position at that U. This branch reads calibrationInfo.Tool without
            // a null check, so a tool calibration must have been done first.
            if (calibrationInfo.CameraMount == CameraMount.MobileJ4)
            {
                // 移动相机：仅使用中心点作为标定原点，不动作到 rPoint[0]
                bool isSuccess = await robot.CalibMotionAsync(calibrationInfo.CenterPoint);
                if (!isSuccess) return (false, null, null, null);
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, null, null);
                // 将机器人位姿经Tool变换得到目标点在图像中心对应的机械臂坐标(nCoord)
                ToolCoord toolCoord = new();
                toolCoord.SetTool(calibrationInfo.Tool.X, calibrationInfo.Tool.Y);
                var p0 = Vector<double>.Build.Dense(new double[] { calibrationInfo.CenterPoint.X, calibrationInfo.CenterPoint.Y });
                double u0 = calibrationInfo.CenterPoint.U;
                if (robot.Brand == RobotBrand.Hanwha)
                    u0 *= -1;
                Vector<double> pn = toolCoord.GetToolnCoord(p0, u0);
                calibrationInfo.MarkPoint ??= new RPoint();
                calibrationInfo.MarkPoint = calibrationInfo.CenterPoint.Clone();
                calibrationInfo.MarkPoint.X = (float)pn[0];
                calibrationInfo.MarkPoint.Y = (float)pn[1];
            }
            for (int i = 0; i < rPoints.Count; i++)
            {
                // Fixed-down: the robot leaves the block at the grid point (output off) and goes
                // Home for the photo, then comes back and picks it up again (output on) so it can
                // carry it to the next point.
                if (calibrationInfo.CameraMount == CameraMount.FixedDown)
                {
                    bool isSuccess = await robot.CalibMotionAsync(rPoints[i]);
                    if (!isSuccess) return (false, null, null, null);
                    if (cancellationToken.IsCancellationRequested) return (false, null, null, null);
                    await robot.CalibOutIOAsync(false);
                    isSuccess = await robot.CalibMotionAsync(calibrationInfo.HomePoint);
                    if (!isSuccess) return (false, null, null, null);
                }
                else
                {
                    bool isSuccess = await robot.CalibMotionAsync(rPoints[i], rPoints[i].Z);
                    if (!isSuccess) return (false, null, null, null);
                }
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, null, null);
                // 拍照
                var photoResult = await CaptureAndProcessCallback!();
                if (!photoResult.Success)
                    return (false, null, null, null);
                PointF curPixel = new((float)photoResult.X, (float)photoResult.Y);
                PixelPoslist.Add(curPixel);
                if (calibrationInfo.CameraMount == CameraMount.FixedDown)
                {
                    bool isSuccess = await robot.CalibMotionAsync(rPoints[i]);
                    if (!isSuccess) return (false, null, null, null);
                    if (cancellationToken.IsCancellationRequested) return (false, null, null, null);
                    await robot.CalibOutIOAsync(true);
                }
                // Robot is the flange X/Y of the grid point, not the tool-transformed value used
                // in the fit.
                calibrationInfo.CalibPoints.Add(new RobotPixelPoint()
                {
                    Number = i + 1,
                    Robot = new PointF(rPoints[i].X, rPoints[i].Y),
                    Pixel = new PointF(PixelPoslist[i].X, PixelPoslist[i].Y)
                });
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, null, null);
            }
            // After the loop the robot is still at the last grid point holding the block, so
            // fixed-down ends with a move Home.
            if (calibrationInfo.CameraMount == CameraMount.FixedDown)
            {
                bool isSuccess = await robot.CalibMotionAsync(calibrationInfo.HomePoint);
                if (!isSuccess) return (false, null, null, null);
            }
            if (cancellationToken.IsCancellationRequested)
                return (false, null, null, null);
            // 计算仿射变换矩阵并估计缩放、旋转及平移量
            using var matPixel = new Mat(grid.Length, 2, MatType.CV_64F);
            using var matRobot = new Mat(grid.Length, 2, MatType.CV_64F);
            for (int i = 0; i < grid.Length; i++)
            {
                matPixel.Set<double>(i, 0, PixelPoslist[i].X);
                matPixel.Set<double>(i, 1, PixelPoslist[i].Y);
                // 移动相机需补偿 Robot 坐标：各点相对 rPoints[0] 的平移应与 PixelPos 相减消除
                if (calibrationInfo.CameraMount == CameraMount.MobileJ4 || calibrationInfo.CameraMount == CameraMount.MobileDown_XYPlatform)
                {
                    // Example: if point i lies 5 units further along +X than point 0, the robot
                    // value stored is MarkPoint.X - 5, because a camera moving +X sees a fixed
                    // mark shift the opposite way.
                    double ox = rPoints[i].X - rPoints[0].X;
                    double oy = rPoints[i].Y - rPoints[0].Y;
                    matRobot.Set<double>(i, 0, calibrationInfo.MarkPoint!.X - ox);
                    matRobot.Set<double>(i, 1, calibrationInfo.MarkPoint!.Y - oy);
                }
                else
                {
                    // For fixed cameras, the robot value is where the tool tip is at that pose
                    // when a Tool exists, and the flange X/Y otherwise. The residuals below use
                    // the same rule, so fit and error check stay consistent.
                    if (calibrationInfo.Tool != null)
                    {
                        ToolCoord toolCoord = new();
                        toolCoord.SetTool(calibrationInfo.Tool.X, calibrationInfo.Tool.Y);
                        double u1 = rPoints[i].U;
                        if (robot.Brand == RobotBrand.Hanwha)
                            u1 *= -1;
                        var trans = toolCoord.GetToolnCoord(Vector<double>.Build.Dense(new double[] { rPoints[i].X, rPoints[i].Y }), u1);
                        matRobot.Set<double>(i, 0, trans[0]);
                        matRobot.Set<double>(i, 1, trans[1]);
                    }
                    else
                    {
                        matRobot.Set<double>(i, 0, rPoints[i].X);
                        matRobot.Set<double>(i, 1, rPoints[i].Y);
                    }
                }
            }

            // The RANSAC threshold of 3.0 is in robot units, because robot coordinates are the
            // target of the fit. Points rejected as outliers do not shape the matrix but still
            // appear in the residual statistics. A null or empty result means no fit and returns
            // failure.
            using var mat2d = Cv2.EstimateAffine2D(matPixel, matRobot, method: RobustEstimationAlgorithms.RANSAC, ransacReprojThreshold: 3.0, maxIters: 2000, confidence: 0.99, refineIters: 10);
            if (mat2d == null || mat2d.Empty())
                return (false, null, null, null);
            // The 2x3 result maps robot = [a b; c d]·pixel + [tx; ty]. It is stored as a 2x3 array
            // and later used by ExecuteCalibrationValidation.
            double a = mat2d.Get<double>(0, 0);
            double b = mat2d.Get<double>(0, 1);
            double tx = mat2d.Get<double>(0, 2);
            double c = mat2d.Get<double>(1, 0);
            double d = mat2d.Get<double>(1, 1);
            double ty = mat2d.Get<double>(1, 2);
            Matrix<double> matrix = Matrix<double>.Build.DenseOfArray(new double[,]
            {
                {a,b,tx},
                {c,d,ty }
            });
            calibrationInfo.AffineTransformationMaterial = matrix.ToArray();
            // The column lengths are robot units per image pixel along image x and image y.
            // Example: a = 0.05 and c = 0 give ScaleX = 0.05.
            double pixelScaleX = Math.Sqrt(a * a + c * c);
            double pixelScaleY = Math.Sqrt(b * b + d * d);
            // For a pure rotation by θ with scale s, a = s·cosθ, c = s·sinθ, b = -s·sinθ and d =
            // s·cosθ, so both formulas give θ. They differ only when shear or a mirrored layout is
            // present.
            double rotateFromXAxis = ToDegree(Math.Atan2(c, a));
            double rotateFromYAxis = ToDegree(Math.Atan2(-b, d));
            // The two angles are averaged on the circle, so values near ±180 do not cancel out to
            // 0.
            double rotate = AverageAngle(rotateFromXAxis, rotateFromYAxis);
            var dot = a * b + c * d;
            var axisLengthProduct = pixelScaleX * pixelScaleY;
            // This is the angle between the two image axes after mapping into robot space. The
            // cosine is clamped against rounding, and 90 is used if an axis has zero length.
            // Perpendicular columns give dot 0, an angle of 90 and a shear of 0.
            double axisAngle = axisLengthProduct > 0 ? ToDegree(Math.Acos(Clamp(dot / axisLengthProduct, -1, 1))) : 90;
            double shearAngle = axisAngle - 90;
            // A negative determinant means the pixel-to-robot mapping is mirrored. Its size is the
            // area scale, robot units² per pixel².
            double determinant = a * d - b * c;
            double sumX = 0;
            double sumY = 0;
            List<double> differenceX = new();
            List<double> differenceY = new();
            // Each residual is the expected robot value, built exactly as for the fit, minus the
            // matrix's prediction for the homogeneous pixel (x, y, 1). RMS is taken per axis over
            // all nine points.
            for (int i = 0; i < grid.Length; i++)
            {
                var pixel = Vector<double>.Build.Dense([PixelPoslist[i].X, PixelPoslist[i].Y, 1]);
                if (calibrationInfo.CameraMount == CameraMount.MobileJ4 || calibrationInfo.CameraMount == CameraMount.MobileDown_XYPlatform)
                {
                    double ox = rPoints[i].X - rPoints[0].X;
                    double oy = rPoints[i].Y - rPoints[0].Y;
                    differenceX.Add(calibrationInfo.MarkPoint!.X - ox - (matrix * pixel)[0]);
                    differenceY.Add(calibrationInfo.MarkPoint!.Y - oy - (matrix * pixel)[1]);
                }
                else
                {
                    if (calibrationInfo.Tool != null)
                    {
                        ToolCoord toolCoord = new();
                        toolCoord.SetTool(calibrationInfo.Tool.X, calibrationInfo.Tool.Y);
                        double u1 = rPoints[i].U;
                        if (robot.Brand == RobotBrand.Hanwha)
                            u1 *= -1;
                        var trans = toolCoord.GetToolnCoord(Vector<double>.Build.Dense(new double[] { rPoints[i].X, rPoints[i].Y }), u1);
                        differenceX.Add(trans[0] - (matrix * pixel)[0]);
                        differenceY.Add(trans[1] - (matrix * pixel)[1]);
                    }
                    else
                    {
                        differenceX.Add(rPoints[i].X - (matrix * pixel)[0]);
                        differenceY.Add(rPoints[i].Y - (matrix * pixel)[1]);
                    }
                }
                sumX += Math.Pow(differenceX[differenceX.Count - 1], 2);
                sumY += Math.Pow(differenceY[differenceY.Count - 1], 2);
            }
            double rmsX = Math.Sqrt(sumX / grid.Length);
            double rmsY = Math.Sqrt(sumY / grid.Length);
            // Per-point Euclidean error. RMS, mean and max below come from these distances, and
            // the X/Y means keep their sign.
            var errorDistances = differenceX.Zip(differenceY, (dx, dy) => Math.Sqrt(dx * dx + dy * dy)).ToList();
            CalibrationResult calibrationResult = new CalibrationResult();
            calibrationResult.ScaleX = pixelScaleX;
            calibrationResult.ScaleY = pixelScaleY;
            calibrationResult.TranslationX = tx;
            calibrationResult.TranslationY = ty;
            calibrationResult.Rotate = rotate;
            calibrationResult.ImageXAxisAngle = rotateFromXAxis;
            calibrationResult.ImageYAxisAngle = rotateFromYAxis;
            calibrationResult.ShearAngle = shearAngle;
            // The ratio is set to 0 rather than dividing when the Y scale is zero.
            calibrationResult.ScaleRatio = pixelScaleY == 0 ? 0 : pixelScaleX / pixelScaleY;
            calibrationResult.RMSX = rmsX;
            calibrationResult.RMSY = rmsY;
            calibrationResult.RMS = Math.Sqrt(errorDistances.Select(value => value * value).Average());
            calibrationResult.MeanError = errorDistances.Average();
            calibrationResult.MaxErrorValue = errorDistances.Max();
            calibrationResult.MeanErrorX = differenceX.Average();
            calibrationResult.MeanErrorY = differenceY.Average();
            calibrationResult.MaxErrorValueX = differenceX.Select(Math.Abs).Max();
            calibrationResult.MaxErrorValueY = differenceY.Select(Math.Abs).Max();
            calibrationResult.Determinant = determinant;
            calibrationInfo.CalibrationResult = calibrationResult;
            return (true, matrix, calibrationInfo.CalibPoints.ToArray(), calibrationResult);
        }
        /// <summary>
        /// Checks a stored calibration at five fresh points at 90% of the half width and half
        /// height: four corners and the centre. The robot visits them as in the nine-point run, and
        /// each photo's pixel is mapped through AffineTransformationMaterial. The method reports
        /// signed min/max and RMS differences between expected and predicted robot positions. It
        /// needs the stored rotation and affine arrays, and for moving cameras also MarkPoint and
        /// at least one CalibPoints entry.
        /// </summary>
        public async Task<(bool Success, CalibrationTestResult? Result)> ExecuteCalibrationValidation(CalibrationInfo calibrationInfo, IRobot robot, CancellationToken cancellationToken)
        {
            if (calibrationInfo == null)
                return (false, null);
            if (robot == null || !robot.IsConnected)
            {
                return (false, null);
            }
            // Example: Width 100 gives ±45, keeping the test points inside the range covered by
            // the nine-point grid.
            double IntervalX = calibrationInfo.Width * 0.9 / 2;
            double IntervalY = calibrationInfo.Height * 0.9 / 2;
            Vector<double>[] grid = new Vector<double>[]
            {
                Vector<double>.Build.Dense(new double[] { -IntervalX, -IntervalY }),
                Vector<double>.Build.Dense(new double[] { IntervalX, -IntervalY }),
                Vector<double>.Build.Dense(new double[] { 0, 0 }),
                Vector<double>.Build.Dense(new double[] { -IntervalX, IntervalY }),
                Vector<double>.Build.Dense(new double[] { IntervalX, IntervalY })
            };
            // 计算绝对位置
            Vector<double> P0 = Vector<double>.Build.Dense(new double[] { calibrationInfo.CenterPoint.X, calibrationInfo.CenterPoint.Y });
            Matrix<double> RobotCameraRotationMatrix = Matrix<double>.Build.DenseOfArray(calibrationInfo.RobotCameraRotationMatrix);
            List<RPoint> rPoints = new();
            for (int i = 0; i < grid.Length; i++)
            {
                Vector<double> p = RobotCameraRotationMatrix.Inverse() * grid[i] + P0;
                rPoints.Add(MakePoint(i + 1, p, calibrationInfo.CenterPoint));
            }
            List<Vector<double>> TestPos = new();
            for (int c = 0; c < rPoints.Count; c++)
            {
                if (calibrationInfo.CameraMount == CameraMount.FixedDown)
                {
                    bool isSuccess = await robot.CalibMotionAsync(rPoints[c]);
                    if (!isSuccess) return (false, null);
                    if (cancellationToken.IsCancellationRequested)
                        return (false, null);
                    await robot.CalibOutIOAsync(false);
                    isSuccess = await robot.CalibMotionAsync(calibrationInfo.HomePoint);
                    if (!isSuccess) return (false, null);
                }
                else
                {
                    bool isSuccess = await robot.CalibMotionAsync(rPoints[c], rPoints[c].Z);
                    if (!isSuccess) return (false, null);
                }
                if (cancellationToken.IsCancellationRequested)
                    return (false, null);
                // 拍照
                var photoResult = await CaptureAndProcessCallback!();
                if (!photoResult.Success)
                    return (false, null);
                PointF pixelpos = new((float)photoResult.X, (float)photoResult.Y);
                // The stored 2x3 array is read on every pass. With (x, y, 1) it gives the robot
                // X/Y predicted for the pixel.
                Matrix<double> matrix = Matrix<double>.Build.DenseOfArray(calibrationInfo.AffineTransformationMaterial);
                var rpos = matrix * Vector<double>.Build.Dense([pixelpos.X, pixelpos.Y, 1]);
                TestPos.Add(rpos);
                // Fixed-down only: the block is picked up again at the same point so it can be
                // carried on. Unlike the nine-point loop, there is no cancellation check between
                // this move and the output call.
                if (calibrationInfo.CameraMount == CameraMount.FixedDown)
                {
                    bool isSuccess = await robot.CalibMotionAsync(rPoints[c]);
                    if (!isSuccess) return (false, null);
                    await robot.CalibOutIOAsync(true);
                }
                if (cancellationToken.IsCancellationRequested)
                    return (false, null);
            }
            if (calibrationInfo.CameraMount == CameraMount.FixedDown)
            {
                bool isSuccess = await robot.CalibMotionAsync(calibrationInfo.HomePoint);
                if (!isSuccess) return (false, null);
            }
            double sumX = 0;
            double sumY = 0;
            List<double> differenceX = new();
            List<double> differenceY = new();
            for (int i = 0; i < grid.Length; i++)
            {
                // For a moving camera, the predicted point's offset from the first calibration
                // point's robot value is turned by the U difference from MarkPoint and added to
                // the pose X/Y. The result is compared with MarkPoint. Example: with U equal to
                // MarkPoint.U the rotation is the identity, so the error is pose + bias -
                // MarkPoint.
                if (calibrationInfo.CameraMount == CameraMount.MobileJ4 || calibrationInfo.CameraMount == CameraMount.MobileDown_XYPlatform)
                {
                    var Robot_X = TestPos[i][0];
                    var Robot_Y = TestPos[i][1];
                    var curpos_x = rPoints[i].X;
                    var curpos_y = rPoints[i].Y;
                    var curpos_u = rPoints[i].U;
                    // Degrees to radians, needed because Math.Cos and Math.Sin take radians.
                    var angle = Math.PI * (curpos_u - calibrationInfo.MarkPoint!.U) / 180;
                    // 创建一个2x2的旋转矩阵，角度为angle
                    var rotationMatrix = Matrix<double>.Build.DenseOfArray(new double[,]
                    {
                         { Math.Cos(angle), -Math.Sin(angle) },
                         { Math.Sin(angle),  Math.Cos(angle) }
                    });
                    // 求出bias向量，并应用旋转矩阵
                    var bias = Vector<double>.Build.Dense(new double[] { Robot_X - calibrationInfo.CalibPoints[0].Robot.X, Robot_Y - calibrationInfo.CalibPoints[0].Robot.Y });
                    var center = Vector<double>.Build.Dense(new double[] { curpos_x, curpos_y });
                    var transformed = rotationMatrix * bias + center;
                    differenceX.Add(transformed[0] - calibrationInfo.MarkPoint!.X);
                    differenceY.Add(transformed[1] - calibrationInfo.MarkPoint!.Y);
                }
                else
                {
                    // Fixed cameras: the expected position is the tool-transformed pose, or the
                    // flange X/Y if there is no Tool, minus the predicted position. The sign is
                    // the reverse of the moving-camera branch above.
                    if (calibrationInfo.Tool != null)
                    {
                        ToolCoord toolCoord = new();
                        toolCoord.SetTool(calibrationInfo.Tool.X, calibrationInfo.Tool.Y);
                        double u1 = rPoints[i].U;
                        if (robot.Brand == RobotBrand.Hanwha)
                            u1 *= -1;
                        var trans = toolCoord.GetToolnCoord(Vector<double>.Build.Dense(new double[] { rPoints[i].X, rPoints[i].Y }), u1);
                        differenceX.Add(trans[0] - TestPos[i][0]);
                        differenceY.Add(trans[1] - TestPos[i][1]);
                    }
                    else
                    {
                        differenceX.Add(rPoints[i].X - TestPos[i][0]);
                        differenceY.Add(rPoints[i].Y - TestPos[i][1]);
                    }
                }
                sumX += Math.Pow(differenceX[differenceX.Count - 1], 2);
                sumY += Math.Pow(differenceY[differenceY.Count - 1], 2);
            }
            double rmsX = Math.Sqrt(sumX / grid.Length);
            double rmsY = Math.Sqrt(sumY / grid.Length);
            CalibrationTestResult calibrationTestResult = new();
            // Max and Min are taken over signed differences, so both can be negative, and the
            // largest error magnitude is whichever of the two has the larger absolute value.
            calibrationTestResult.MaxErrorValueX = differenceX.Max();
            calibrationTestResult.MinErrorValueX = differenceX.Min();
            calibrationTestResult.MaxErrorValueY = differenceY.Max();
            calibrationTestResult.MinErrorValueY = differenceY.Min();
            calibrationTestResult.RMSEX = rmsX;
            calibrationTestResult.RMSEY = rmsY;
            return (true, calibrationTestResult);
        }
        /// <summary>
        /// Example: π/2 gives 90.
        /// </summary>
        private static double ToDegree(double radians)
        {
            return radians * 180 / Math.PI;
        }

        /// <summary>
        /// Returns the midpoint along the shorter arc between the two angles. Example: 170 and -170
        /// differ by 20 after normalising, so the result is 170 + 10 = 180, not 0.
        /// </summary>
        private static double AverageAngle(double angle1, double angle2)
        {
            var difference = NormalizeAngle(angle2 - angle1);
            return NormalizeAngle(angle1 + difference / 2);
        }

        /// <summary>
        /// Moves an angle into (-180, 180] in whole turns. Example: 190 becomes -170 and -180
        /// becomes 180.
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
            while (angle > 180)
                angle -= 360;
            while (angle <= -180)
                angle += 360;
            return angle;
        }

        /// <summary>
        /// Keeps the cosine inside [-1, 1] so that Math.Acos does not return NaN when rounding
        /// pushes the ratio just past ±1.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            return value > max ? max : value;
        }
    }
}
