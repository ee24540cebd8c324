/*
 * Holds one camera-robot calibration setup as a bindable, JSON-serialisable record, together with
 * the two result types it carries. Every CalibrationInfo property is backed by a private field and
 * written through the base class's SetProperty, so all writes take one path. Newtonsoft serialises
 * every public property except IsCreate, VisionTool and DistortionTool, so the live tool objects
 * stay out of saved files and only the string VisionToolRef persists. Clone builds a new instance
 * property by property, calling Clone or Copy on nested objects and giving each matrix its own
 * array.
 */
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using BelreTo.Robot.Models;
using BelreTo.Robot.Models.Robot;
using BelreTo.Vision.Calibration.Enums;

namespace BelreTo.Vision.Calibration.Models
{
    /// <summary>
    /// 拍照设置参数
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class CalibrationInfo : BindableBase
    {
        /// <summary>
        /// 是否创建成功
        /// </summary>
        [JsonIgnore]
        public bool IsCreate
        {
            get => _IsCreate;
            set => this.SetProperty(ref _IsCreate, value);
        }
        /// <summary>
        /// Runtime-only flag: the JsonIgnore above keeps it out of saved files, and Clone does not
        /// copy it, so it reads false after a load or a clone.
        /// </summary>
        private bool _IsCreate;

        /// <summary>
        /// 拍照ID
        /// </summary>
        public Guid Id
        {
            get => _Id;
            set => this.SetProperty(ref _Id, value);
        }
        /// <summary>
        /// Defaults to Guid.Empty until assigned; Clone carries the same Id over, so a clone shares
        /// its key with the original record.
        /// </summary>
        private Guid _Id;
        /// <summary>
        /// 拍照配置编号
        /// </summary>
        public int Index
        {
            get => _Index;
            set => this.SetProperty(ref _Index, value);
        }
        private int _Index;
        /// <summary>
        /// 拍照设置名称
        /// </summary>
        public string Name
        {
            get => _Name;
            set => this.SetProperty(ref _Name, value);
        }
        private string _Name;

        public DateTime DateTime
        {
            get => _DateTime;
            set => this.SetProperty(ref _DateTime, value);
        }
        private DateTime _DateTime;

        /// <summary>
        /// 相机名称
        /// </summary>
        public string CameraName
        {
            get => _CameraName;
            set => this.SetProperty(ref _CameraName, value);
        }
        private String _CameraName;

        /// <summary>
        /// 相机ID
        /// </summary>
        public Guid CameraID
        {
            get => _CameraID;
            set => this.SetProperty(ref _CameraID, value);
        }
        /// <summary>
        /// CameraID, RobotId and FeederId link this setup to other records by Id; each stays
        /// Guid.Empty when unset or absent from the JSON.
        /// </summary>
        private Guid _CameraID;

        /// <summary>
        /// 机械臂ID
        /// </summary>
        public Guid RobotId
        {
            get => _RobotId;
            set => this.SetProperty(ref _RobotId, value);
        }
        private Guid _RobotId;

        /// <summary>
        /// 送料器ID
        /// </summary>
        public Guid FeederId
        {
            get => _FeederId;
            set => this.SetProperty(ref _FeederId, value);
        }
        private Guid _FeederId;

        /// <summary>
        /// 相机位置
        /// </summary>
        public CameraMount CameraMount
        {
            get => _CameraMount;
            set => this.SetProperty(ref _CameraMount, value);
        }
        /// <summary>
        /// An unset value, or one missing from the JSON, leaves this at FixedUp, the enum's zero
        /// member, not at None (99).
        /// </summary>
        private CameraMount _CameraMount;//0、固定向上  1、固定向下  2、J2移动向下 3、J4移动向下 4、移动向下XY 平台

        /// <summary>
        /// 吸取位置
        /// </summary>
        public PickInfo Pick
        {
            get => _Pick;
            set => this.SetProperty(ref _Pick, value);
        }
        /// <summary>
        /// May be null; Clone calls Clone on it only when present, so a null Pick stays null in the
        /// copy.
        /// </summary>
        private PickInfo _Pick;

        /// <summary>
        /// 亮度
        /// </summary>
        public int Brightness
        {
            get => _Brightness;
            set => this.SetProperty(ref _Brightness, value);
        }
        private int _Brightness;

        public float ExposureTime
        {
            get => _ExposureTime;
            set => this.SetProperty(ref _ExposureTime, value);
        }
        private float _ExposureTime;

        /// <summary>
        /// 增益
        /// </summary>
        public float Gain
        {
            get => _Gain;
            set => this.SetProperty(ref _Gain, value);
        }
        private float _Gain;

        public CalibTechP0Mode CalibTechP0Mode
        {
            get => _CalibTechP0Mode;
            set => this.SetProperty(ref _CalibTechP0Mode, value);
        }
        /// <summary>
        /// Defaults to CameraAutoFindP0, the zero member, when unset or absent from the JSON.
        /// </summary>
        private CalibTechP0Mode _CalibTechP0Mode;

        /// <summary>
        /// 相机中心点(相机中心对准标定物中心时的机械手位置)
        /// </summary>
        public RPoint CenterPoint
        {
            get => _CenterPoint;
            set => this.SetProperty(ref _CenterPoint, value);
        }
        /// <summary>
        /// CenterPoint, HomePoint and MarkPoint may each be null; Clone copies them with a
        /// null-guarded Clone call, so a null stays null.
        /// </summary>
        private RPoint _CenterPoint;

        /// <summary>
        /// 机器人取放Home点位置(机械手在Home点时，相机计算出的标定物X、Y位置）
        /// </summary>
        public RPoint HomePoint
        {
            get => _HomePoint;
            set => this.SetProperty(ref _HomePoint, value);
        }
        private RPoint _HomePoint;

        /// <summary>
        /// 宽度mm
        /// </summary>
        public double Width
        {
            get => _Width;
            set => this.SetProperty(ref _Width, value);
        }
        private double _Width;

        /// <summary>
        /// 长度mm
        /// </summary>
        public double Height
        {
            get => _Height;
            set => this.SetProperty(ref _Height, value);
        }
        private double _Height;

        /// <summary>
        /// 安装角度
        /// </summary>
        public double Angle
        {
            get => _Angle;
            set => this.SetProperty(ref _Angle, value);
        }
        /// <summary>
        /// The initialiser runs for new instances and for Newtonsoft's default-constructor
        /// deserialisation, so a saved file without Angle loads as 180, not 0; Clone then
        /// overwrites it with the source's value.
        /// </summary>
        private double _Angle = 180;

        /// <summary>
        /// 机器人工具坐标系
        /// </summary>
        public RobotTool Tool
        {
            get => _Tool;
            set => this.SetProperty(ref _Tool, value);
        }
        /// <summary>
        /// Clone copies the tool with its Copy method behind a null guard, so a null Tool stays
        /// null.
        /// </summary>
        private RobotTool _Tool;

        /// <summary>
        /// 机械臂（直角、水平关节）默认为直角坐标系
        /// </summary>
        public RobotArm Arm
        {
            get => _Arm;
            set => this.SetProperty(ref _Arm, value);
        }
        /// <summary>
        /// Clone assigns Arm directly with no clone or copy call.
        /// </summary>
        private RobotArm _Arm;

        /// <summary>
        /// 机械臂速度mm/s
        /// </summary>
        public int Speed
        {
            get => _Speed;
            set => this.SetProperty(ref _Speed, value);
        }
        private int _Speed;

        /// <summary>
        /// 机械臂加速度mm/s²
        /// </summary>
        public int Accel
        {
            get => _Accel;
            set => this.SetProperty(ref _Accel, value);
        }
        private int _Accel;

        /// <summary>
        /// 拍照等待时间
        /// </summary>
        public int WaitPhoto
        {
            get => _WaitPhoto;
            set => this.SetProperty(ref _WaitPhoto, value);
        }
        /// <summary>
        /// WaitPhoto, WaitSuction and WaitBlow are plain ints that default to 0; their unit is not
        /// fixed by this class.
        /// </summary>
        private int _WaitPhoto;

        /// <summary>
        /// 抽真空等待时间
        /// </summary>
        public int WaitSuction
        {
            get => _WaitSuction;
            set => this.SetProperty(ref _WaitSuction, value);
        }
        private int _WaitSuction;

        /// <summary>
        /// 吹气等待时间
        /// </summary>
        public int WaitBlow
        {
            get => _WaitBlow;
            set => this.SetProperty(ref _WaitBlow, value);
        }
        private int _WaitBlow;

        /// <summary>
        /// 是否上电，默认false,要在使用的时候改为true，使用完再改为false;
        /// </summary>
        public bool Power
        {
            get => _Power;
            set => this.SetProperty(ref _Power, value);
        }
        /// <summary>
        /// Unlike IsCreate, this flag is not JsonIgnore'd, so whatever value it holds at save time
        /// is written to the JSON and restored on load.
        /// </summary>
        private bool _Power;

        /// <summary>
        /// 是否畸变矫正
        /// </summary>
        public bool IsDistortionCorrection
        {
            get => _IsDistortionCorrection;
            set => this.SetProperty(ref _IsDistortionCorrection, value);
        }
        private bool _IsDistortionCorrection;

        /// <summary>
        /// 标定点位置(获取标定点位时的机械手位置）
        /// </summary>
        public RPoint MarkPoint
        {
            get => _MarkPoint;
            set => this.SetProperty(ref _MarkPoint, value);
        }
        private RPoint _MarkPoint;

        /// <summary>
        /// 标定点（机械臂坐标与像素坐标）
        /// </summary>
        public ObservableCollection<RobotPixelPoint> CalibPoints
        {
            get => _CalibPoints;
            set => this.SetProperty(ref _CalibPoints, value);
        }
        /// <summary>
        /// Can be null on a new instance; Clone turns a null list into an empty one and clones
        /// every point, so each element must be non-null or the copy throws a
        /// NullReferenceException.
        /// </summary>
        private ObservableCollection<RobotPixelPoint> _CalibPoints;

        /// <summary>
        /// 机器人与相机的旋转矩阵
        /// </summary>
        public double[,] RobotCameraRotationMatrix
        {
            get => _RobotCameraRotationMatrix;
            set => this.SetProperty(ref _RobotCameraRotationMatrix, value);
        }
        /// <summary>
        /// Newtonsoft writes a two-dimensional array as nested JSON arrays. Clone gives the copy
        /// its own array, and because the elements are doubles the two matrices are fully
        /// independent; a null matrix stays null through the cast.
        /// </summary>
        private double[,] _RobotCameraRotationMatrix;

        /// <summary>
        /// 像素与机器手脉冲比例x
        /// </summary>
        public double PixelScaleX
        {
            get => _PixelScaleX;
            set => this.SetProperty(ref _PixelScaleX, value);
        }
        /// <summary>
        /// PixelScaleX and PixelScaleY default to 0 and are copied as plain values by Clone.
        /// </summary>
        private double _PixelScaleX;
        /// <summary>
        /// 像素与机器手脉冲比例y
        /// </summary>
        public double PixelScaleY
        {
            get => _PixelScaleY;
            set => this.SetProperty(ref _PixelScaleY, value);
        }
        private double _PixelScaleY;

        /// <summary>
        /// 仿射变换矩阵
        /// </summary>
        public double[,] AffineTransformationMaterial
        {
            get => _AffineTransformationMaterial;
            set => this.SetProperty(ref _AffineTransformationMaterial, value);
        }
        /// <summary>
        /// Cloned into a separate array in the same way as RobotCameraRotationMatrix, and a null
        /// matrix stays null.
        /// </summary>
        private double[,] _AffineTransformationMaterial;

        /// <summary>
        /// 计算结果
        /// </summary>
        public CalibrationResult CalibrationResult
        {
            get => _CalibrationResult;
            set => this.SetProperty(ref _CalibrationResult, value);
        }
        /// <summary>
        /// CalibrationResult and CalibrationTestResult are saved with the record but not copied by
        /// Clone, so a clone starts with both set to null.
        /// </summary>
        private CalibrationResult _CalibrationResult;

        /// <summary>
        /// 测试结果
        /// </summary>
        public CalibrationTestResult CalibrationTestResult
        {
            get => _CalibrationTestResult;
            set => this.SetProperty(ref _CalibrationTestResult, value);
        }
        private CalibrationTestResult _CalibrationTestResult;

        /// <summary>
        /// 视觉真工具引用（平台侧不持有视觉对象）
        /// </summary>
        public string VisionToolRef
        {
            get => _VisionToolRef;
            set => this.SetProperty(ref _VisionToolRef, value);
        }
        /// <summary>
        /// The only link to the vision tool that is both persisted and carried over by Clone;
        /// VisionTool and DistortionTool below are skipped by both.
        /// </summary>
        private string _VisionToolRef;

        /// <summary>
        /// Typed as object, so callers must cast it; it is null after a load or a clone until
        /// something assigns it.
        /// </summary>
        [JsonIgnore]
        public object VisionTool { get; set; }

        /// <summary>
        /// Like VisionTool, it is neither serialised nor cloned and must be cast by callers.
        /// </summary>
        [JsonIgnore]
        public object DistortionTool { get; set; }

        /// <summary>
        /// 深拷贝
        /// </summary>
        /// <returns></returns>
        public CalibrationInfo Clone()
        {
            // Built with an object initialiser, so every setter runs and goes through SetProperty
            // on the new instance. Members not listed here (IsCreate, VisionTool, DistortionTool,
            // CalibrationResult and CalibrationTestResult) keep their defaults of false or null. A
            // property added to the class must also be added here, or clones will not carry it.
            return new CalibrationInfo
            {
                Id = this.Id,
                Index = this.Index,
                Name = this.Name,
                DateTime = this.DateTime,
                CameraName = this.CameraName,
                CameraID = this.CameraID,
                RobotId = this.RobotId,
                FeederId = this.FeederId,
                CameraMount = this.CameraMount,
                Pick = this.Pick?.Clone(),
                Brightness = this.Brightness,
                ExposureTime = this.ExposureTime,
                Gain = this.Gain,
                CalibTechP0Mode = this.CalibTechP0Mode,
                CenterPoint = this.CenterPoint?.Clone(),
                HomePoint = this.HomePoint?.Clone(),
                Width = this.Width,
                Height = this.Height,
                Angle = this.Angle,
                Tool = this.Tool?.Copy(),
                Arm = this.Arm,
                Speed = this.Speed,
                Accel = this.Accel,
                WaitPhoto = this.WaitPhoto,
                WaitSuction = this.WaitSuction,
                WaitBlow = this.WaitBlow,
                Power = this.Power,
                IsDistortionCorrection = this.IsDistortionCorrection,
                MarkPoint = this.MarkPoint?.Clone(),
                CalibPoints = new ObservableCollection<RobotPixelPoint>(
                    (this.CalibPoints ?? new ObservableCollection<RobotPixelPoint>())
                    .Select(p => p.Clone())
                ),
                RobotCameraRotationMatrix = (double[,])this.RobotCameraRotationMatrix?.Clone(),
                PixelScaleX = this.PixelScaleX,
                PixelScaleY = this.PixelScaleY,
                AffineTransformationMaterial = (double[,])this.AffineTransformationMaterial?.Clone(),
                VisionToolRef = this.VisionToolRef,
            };
        }
    }

    /// <summary>
    /// 计算结果
    /// </summary>
    public class CalibrationResult
    {
        /// <summary>
        /// x比例
        /// </summary>
        public double ScaleX { get; set; }
        /// <summary>
        /// y比例
        /// </summary>
        public double ScaleY { get; set; }
        /// <summary>
        /// 旋转
        /// </summary>
        public double Rotate { get; set; }
        /// <summary>
        /// 图像x轴角度
        /// </summary>
        public double ImageXAxisAngle { get; set; }
        /// <summary>
        /// Y图像轴的角度
        /// </summary>
        public double ImageYAxisAngle { get; set; }
        /// <summary>
        /// 剪切角
        /// </summary>
        public double ShearAngle { get; set; }
        /// <summary>
        /// 尺度
        /// </summary>
        public double ScaleRatio { get; set; }
        /// <summary>
        /// 平移x
        /// </summary>
        public double TranslationX { get; set; }
        /// <summary>
        /// 平移Y
        /// </summary>
        public double TranslationY { get; set; }
        /// <summary>
        /// 均方误差x
        /// </summary>
        public double RMSX { get; set; }
        /// <summary>
        /// 均方误差Y
        /// </summary>
        public double RMSY { get; set; }
        /// <summary>
        /// 均方误差值
        /// </summary>
        public double RMS { get; set; }
        /// <summary>
        /// 平均误差
        /// </summary>
        public double MeanError { get; set; }
        /// <summary>
        /// 最大误差值
        /// </summary>
        public double MaxErrorValue { get; set; }
        /// <summary>
        /// X平均误差值
        /// </summary>
        public double MeanErrorX { get; set; }
        /// <summary>
        /// Y平均误差值
        /// </summary>
        public double MeanErrorY { get; set; }
        /// <summary>
        /// X最大误差值
        /// </summary>
        public double MaxErrorValueX { get; set; }
        /// <summary>
        /// Y最大误差值
        /// </summary>
        public double MaxErrorValueY { get; set; }
        /// <summary>
        /// 变换矩阵行列式
        /// </summary>
        public double Determinant { get; set; }
    }

    /// <summary>
    /// Plain auto-properties with no change notification: editing its values in place raises
    /// nothing through CalibrationInfo, and only assigning a new instance to
    /// CalibrationInfo.CalibrationTestResult goes through SetProperty.
    /// </summary>
    public class CalibrationTestResult
    {
        /// <summary>
        /// 最大误差X
        /// </summary>
        public double MaxErrorValueX { get; set; }

        /// <summary>
        /// 最大误差Y
        /// </summary>
        public double MaxErrorValueY { get; set; }

        /// <summary>
        /// 最小误差X
        /// </summary>
        public double MinErrorValueX { get; set; }

        /// <summary>
        /// 最小误差Y
        /// </summary>
        public double MinErrorValueY { get; set; }

        /// <summary>
        /// XRMSE--X和Y的均方根误差（RMSE）
        /// </summary>
        public double RMSEX { get; set; }

        /// <summary>
        /// YRMSE--X和Y的均方根误差（RMSE）
        /// </summary>
        public double RMSEY { get; set; }
    }
}
