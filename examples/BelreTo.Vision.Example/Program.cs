/*
 * Runs four console demonstrations in a fixed order: publishing and clearing vision layers,
 * registering display frames, discovering visual engines, and calibrating a camera against a
 * SimulatedRobot. The calibration steps depend on each other. The tool run's rotation matrix and
 * pixel scales are copied into the CalibrationInfo before the nine-point run and the validation.
 * The record is then saved through one CalibrationStore and read back by a second store on the
 * same folder. Finally it is used by Id to turn a captured pixel into robot coordinates. The layer
 * and frame steps attach console handlers to static hooks and events, so the printed lines show
 * what the store and manager report.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelreTo.Robot.Enums;
using BelreTo.Robot.Models;
using BelreTo.Robot.Simulation;
using BelreTo.Vision.Calibration.Enums;
using BelreTo.Vision.Calibration.Models;
using BelreTo.Vision.Calibration.Services;

namespace BelreTo.Vision.Example
{
    /// <summary>
    /// 示例：按平台的用法依次运行图层、画面框、引擎发现与标定
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            Layers();
            Frames();
            Engines();
            // The first argument, when given, is the calibration folder; otherwise
            // Directory.CreateTempSubdirectory creates a new, uniquely named folder with this
            // prefix.
            await Calibration(args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("BelreTo.Vision.Example").FullName);
        }

        /// <summary>
        /// 图层：两个节点发布、下拉项、解析、覆盖释放与清理
        /// </summary>
        private static void Layers()
        {
            Console.WriteLine("== Layers ==");
            // The store comes from the static Instance property, so the handlers set here stay
            // attached after this method returns.
            var store = VisionLayerStore.Instance;
            // Disposer is a static hook that receives layer content; printing it makes visible
            // which contents are handed over for release.
            VisionLayerStore.Disposer = content => Console.WriteLine($"released: {content}");
            // A null flow or node is printed as (all).
            store.FlowCleared += (flow, node) => Console.WriteLine($"cleared: flow={flow ?? "(all)"} node={node ?? "(all)"}");

            // Only the Image items are created with owned: true; the other items carry a colour
            // instead.
            var image = new LayerItem("Image", LayerKind.Image, "bitmap#1", owned: true);
            // Both publish args share FlowId Flow1 and RunStamp 0001 and differ only in NodeName.
            var locate = new LayerPublishArgs { FlowId = "Flow1", NodeName = "Locate", RunStamp = "0001" };
            locate.Layers.Add(image);
            locate.Layers.Add(new LayerItem("Edge", LayerKind.Contour, "contour", color: "Lime"));
            var inspect = new LayerPublishArgs { FlowId = "Flow1", NodeName = "Inspect", RunStamp = "0001" };
            inspect.Layers.Add(new LayerItem("Defect", LayerKind.Region, "region", color: "Red"));
            store.Publish(locate);
            store.Publish(inspect);

            Console.WriteLine("entries: " + string.Join(" | ", LayerComboHelper.BuildEntries("Flow1").Select(e => e.Display)));
            // Resolves the selection Defect against the Inspect publish within Flow1; each
            // resolved layer is printed with its kind.
            var shown = LayerComboHelper.ResolveLayers(inspect, "Defect", "Flow1");
            Console.WriteLine("resolve Defect: " + string.Join(", ", shown.Select(l => $"{l.Name}({l.Kind})")));

            // Same flow and node as the first Locate publish but with RunStamp 0002; the next
            // print shows what became of the first image's Content after this publish.
            var next = new LayerPublishArgs { FlowId = "Flow1", NodeName = "Locate", RunStamp = "0002" };
            next.Layers.Add(new LayerItem("Image", LayerKind.Image, "bitmap#2", owned: true));
            store.Publish(next);
            Console.WriteLine($"old image content after new run: {image.Content ?? "null"}");

            // Clears one node first and then everything, so the FlowCleared handler prints once
            // with names and then with the null case.
            store.Clear("Flow1", "Inspect");
            store.ClearAll();
            Console.WriteLine($"layers left: {store.GetAllLatest().Count}");
        }

        /// <summary>
        /// 画面框：注册、改名、查询、注销、清空
        /// </summary>
        private static void Frames()
        {
            Console.WriteLine("== Frames ==");
            // FramesChanged is static, so this handler stays subscribed; it prints the frame count
            // after each change.
            VisualFrameManager.FramesChanged += () => Console.WriteLine($"frames changed: {VisualFrameManager.GetAll().Count}");
            VisualFrameManager.Register("cam1", "Top camera");
            VisualFrameManager.Register("cam2", null);
            VisualFrameManager.Register("cam1", "Feeder camera");
            Console.WriteLine("frames: " + string.Join(", ", VisualFrameManager.GetAll().Select(f => $"{f.Id}={f.DisplayName}")));
            Console.WriteLine($"display names: {VisualFrameManager.GetDisplayName("cam1")}, {VisualFrameManager.GetDisplayName("cam2")}");
            Console.WriteLine($"unregister cam2: {VisualFrameManager.Unregister("cam2")}");
            VisualFrameManager.Clear();
        }

        /// <summary>
        /// 引擎：发现（引擎为 WPF 插件，Linux 上没有可加载的）
        /// </summary>
        private static void Engines()
        {
            Console.WriteLine("== Engines ==");
            var engines = VisualEngineManager.Instance;
            engines.Discover();
            Console.WriteLine($"engines found: {engines.Engines.Count} [{string.Join(", ", engines.Engines.Select(e => e.EngineName))}]");
            // SetCurrent's return value is printed as is; Current can be null, which prints none.
            Console.WriteLine($"set current Dvp: {engines.SetCurrent("Dvp")}, current: {engines.Current?.EngineName ?? "none"}");
        }

        /// <summary>
        /// 标定：仿真机械臂与相机上的工具标定、九点标定、验证、存取与像素换算
        /// </summary>
        private static async Task Calibration(string folder)
        {
            Console.WriteLine("== Calibration ==");
            // A fixed camera whose image centre sits at world (300, 100), turned 30° against the
            // robot axes, with a hidden tool offset of (25, 15) that tool calibration must find;
            // Scale keeps its default of 0.05 mm per pixel.
            var robot = new SimulatedRobot { CameraX = 300, CameraY = 100, ImageAngle = 30, ToolX = 25, ToolY = 15 };
            // Both callbacks drive the same simulated robot: a capture returns its Capture tuple,
            // and the place prompt puts the block under the tool point and returns true so the run
            // continues.
            var service = new CameraCalibrationService
            {
                CaptureAndProcessCallback = () => Task.FromResult(robot.Capture()),
                PromptPlaceCalibrationBlockCallback = () =>
                {
                    robot.PlaceBlock();
                    return Task.FromResult(true);
                },
            };
            var record = new CalibrationInfo
            {
                Id = Guid.NewGuid(),
                Name = "DownCamera",
                CameraMount = CameraMount.FixedDown,
                Pick = new PickInfo { PickPlaceModel = PickPlaceModel.Vacuum },
                HomePoint = new RPoint { X = 100, Y = -200, Z = 50 },
                CenterPoint = new RPoint { X = 278, Y = 88, Z = 10, U = 5 },
                Width = 20,
                Height = 15,
            };

            var tool = await service.CalibrateUncalibratedCameraTool(record, robot, CancellationToken.None);
            Console.WriteLine($"tool: success={tool.Success} found=({tool.ToolX:F3}, {tool.ToolY:F3}) simulated=({robot.ToolX}, {robot.ToolY})");
            // The later steps need the rotation matrix and pixel scales from a successful tool
            // run, so the demo stops here on failure.
            if (!tool.Success) return;
            record.RobotCameraRotationMatrix = tool.RobotCameraRotationMatrix.ToArray();
            (record.PixelScaleX, record.PixelScaleY) = (tool.PixelScaleX, tool.PixelScaleY);

            var nine = await service.AutoNinePointCalibration(record, robot, CancellationToken.None);
            var fit = nine.CalibrationResult;
            // fit may be null; the null-conditional members then print as empty text.
            Console.WriteLine($"nine-point: success={nine.Success} scale=({fit?.ScaleX:F5}, {fit?.ScaleY:F5}) rotate={fit?.Rotate:F3} RMS={fit?.RMS:E2}");

            var check = await service.ExecuteCalibrationValidation(record, robot, CancellationToken.None);
            Console.WriteLine($"validation: success={check.Success} RMSE=({check.Result?.RMSEX:E2}, {check.Result?.RMSEY:E2})");

            // The first store loads the folder and adds the record, and it is disposed at the end
            // of the block; a second store then reads the same folder to show that the record was
            // persisted.
            using (var store = new CalibrationStore(folder))
            {
                store.LoadAll();
                store.AddOrUpdateCalibration(record);
            }
            Console.WriteLine($"saved to: {folder}");
            using var reloaded = new CalibrationStore(folder);
            reloaded.LoadAll();
            Console.WriteLine("reloaded: " + string.Join(", ", reloaded.GetAllCalibrations().Select(c => $"#{c.Index} {c.Name}")));

            // Trace of the capture: the block offset (5, -3) from the camera centre turned by 30°
            // is about (5.830, -0.098), divided by 0.05 gives (116.6, -1.96), and added to the
            // centre (640, 480) gives pixel (756.6, 478.04) with angle 42.
            robot.SetBlockOnTable(305, 97, 12);
            var shot = robot.Capture();
            // No pose is passed (null) because the camera is fixed; the printed position can be
            // compared with the block's world position.
            var position = reloaded.ConvertPixelToPosition((shot.X, shot.Y, shot.Angle), null, record.Id);
            Console.WriteLine($"pixel ({shot.X:F2}, {shot.Y:F2}) -> robot ({position.X:F3}, {position.Y:F3}), block at ({robot.BlockX}, {robot.BlockY})");
        }
    }
}
