/*
 * Keeps an in-memory list of CalibrationInfo records behind one lock and mirrors it to disk. The
 * disk copy is a manifest, CalibrationList.json, mapping each Id to its Name, plus one JSON file
 * per record at root/Name/Name.json. LoadAll rebuilds the list from the manifest,
 * AddOrUpdateCalibration and RemoveCalibration change the list and then rewrite files, and
 * SaveAll, which Dispose also runs, writes everything. The collection starts empty, so LoadAll has
 * to run before readers can see stored records. ConvertPixelToPosition turns a pixel into robot
 * coordinates with the record's affine matrix, then applies a step chosen by the camera mount.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using MathNet.Numerics.LinearAlgebra;
using Newtonsoft.Json;
using BelreTo.Robot.Core;
using BelreTo.Robot.Enums;
using BelreTo.Vision.Calibration.Enums;
using BelreTo.Vision.Calibration.Interfaces;
using BelreTo.Vision.Calibration.Models;

namespace BelreTo.Vision.Calibration.Services
{
    /// <summary>
    /// 标定信息的 JSON 存储：清单文件 + 每项一个 Name.json。
    /// </summary>
    public class CalibrationStore : ICalibrationService, IDisposable
    {
        /// <summary>
        /// TypeNameHandling.None keeps .NET type names out of the files, and
        /// ReferenceLoopHandling.Ignore skips back-references instead of throwing on cycles; reads
        /// and writes both use these settings.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            TypeNameHandling = TypeNameHandling.None,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>
        /// Guards _calibrations. AddOrUpdateCalibration and RemoveCalibration write their files
        /// after leaving the lock, while LoadAll and SaveAll write while holding it.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// 标定根目录
        /// </summary>
        private readonly string _calibrationPath;

        /// <summary>
        /// 标定清单文件路径（根目录/CalibrationList.json）
        /// </summary>
        private readonly string _listFilePath;

        /// <summary>
        /// Not readonly because RemoveCalibration swaps in a new collection instance.
        /// </summary>
        private ObservableCollection<CalibrationInfo> _calibrations = new ObservableCollection<CalibrationInfo>();

        /// <summary>
        /// 使用 %BaseDirectory%/Calibration 作为标定根目录。
        /// </summary>
        public CalibrationStore() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calibration"))
        {
        }

        /// <summary>
        /// 指定标定根目录
        /// </summary>
        public CalibrationStore(string calibrationPath)
        {
            _calibrationPath = calibrationPath;
            // Only the path is fixed here; no directory or file is created until LoadAll or a
            // write runs.
            _listFilePath = Path.Combine(_calibrationPath, "CalibrationList.json");
        }

        private static void WriteJson<T>(T value, string path)
        {
            // A missing parent folder is created first, then the whole file is overwritten with
            // indented UTF-8 JSON.
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(path, JsonConvert.SerializeObject(value, JsonSettings), Encoding.UTF8);
        }

        private static T ReadJson<T>(string path)
        {
            // A missing file gives default(T), which is null for reference types, and LoadAll
            // treats that as nothing to load; a file that fails to parse throws to the caller.
            if (!File.Exists(path)) return default(T);
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path, Encoding.UTF8), JsonSettings);
        }

        /// <inheritdoc />
        public IReadOnlyCollection<CalibrationInfo> GetAllCalibrations()
        {
            lock (_sync)
            {
                // Copies the list under the lock so callers can enumerate while other threads
                // change it; the CalibrationInfo objects themselves are shared, not copied.
                return _calibrations.ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// 按 ID 查标定。
        /// </summary>
        public CalibrationInfo GetCalibration(Guid id)
        {
            lock (_sync)
            {
                // Linear scan by Id; returns null when no record matches.
                return _calibrations.FirstOrDefault(c => c.Id == id);
            }
        }

        /// <summary>
        /// 有则更新（原地替换）、无则追加并赋 Index；随后写盘
        /// </summary>
        public CalibrationInfo AddOrUpdateCalibration(CalibrationInfo calib)
        {
            // A null argument returns null without touching the list or the disk.
            if (calib == null) return null;
            lock (_sync)
            {
                var existing = _calibrations.FirstOrDefault(c => c.Id == calib.Id);
                if (existing != null)
                {
                    // An update replaces the object at the same position, so order is kept, but
                    // the list now holds the incoming object with whatever Index it carries.
                    int idx = _calibrations.IndexOf(existing);
                    _calibrations[idx] = calib;
                }
                else
                {
                    // Index counts from 1; with three records in the list, a new one gets Index 4.
                    calib.Index = _calibrations.Count + 1;
                    _calibrations.Add(calib);
                }
            }
            // The timestamp and IsCreate flag are set after the lock is released, on the same
            // object that now sits in the list.
            calib.DateTime = DateTime.Now;
            calib.IsCreate = false;
            // 按标定名建目录 + Name.json
            string childCalibPath = Path.Combine(_calibrationPath, calib.Name);
            string childCalibFileName = Path.Combine(childCalibPath, calib.Name + ".json");
            if (!Directory.Exists(childCalibPath))
            {
                Directory.CreateDirectory(childCalibPath);
            }
            // 保存标定信息
            WriteJson(calib, childCalibFileName);
            //写标定列表文件
            WriteList();
            return calib;
        }

        /// <summary>
        /// 按 ID 移除并重排 Index，文件不删。
        /// </summary>
        public bool RemoveCalibration(Guid id)
        {
            bool removed;
            lock (_sync)
            {
                var item = _calibrations.FirstOrDefault(c => c.Id == id);
                // removed stays false when no record has this Id, but the manifest and the record
                // files below are rewritten anyway.
                removed = item != null && _calibrations.Remove(item);
            }
            // The manifest drops the removed Id, while the removed record's folder and file stay
            // on disk.
            WriteList();
            List<CalibrationInfo> newList;
            lock (_sync)
            {
                // 移除后按当前顺序重排 Index
                newList = _calibrations.OrderBy(c => c.Index).ToList();
            }
            int index = 1;
            foreach (var calib in newList)
            {
                // Index is changed outside the lock on shared objects, and each remaining record's
                // file is rewritten so the new Index is stored.
                calib.Index = index++;
                string childCalibPath = Path.Combine(_calibrationPath, calib.Name);
                WriteJson(calib, Path.Combine(childCalibPath, calib.Name + ".json"));
            }
            lock (_sync)
            {
                // The collection is replaced, not changed in place, so anyone observing the
                // previous ObservableCollection gets no further change notifications.
                // 以当前集合重建，保留重排期间其他线程新增的标定
                _calibrations = new ObservableCollection<CalibrationInfo>(_calibrations.OrderBy(c => c.Index));
            }
            // The result reflects only whether this call found and removed the Id.
            return removed;
        }

        private void WriteList()
        {
            // Takes an Id-to-Name snapshot under the lock and writes it outside the lock.
            var dict = new Dictionary<Guid, string>();
            lock (_sync)
            {
                foreach (var calib in _calibrations) dict[calib.Id] = calib.Name;
            }
            WriteJson(dict, _listFilePath);
        }

        /// <summary>
        /// 从 CalibrationList.json + 每项 Name.json 重载 _calibrations
        /// </summary>
        public void LoadAll()
        {
            lock (_sync)
            {
                if (!Directory.Exists(_calibrationPath)) Directory.CreateDirectory(_calibrationPath);
                // Clearing the existing instance raises change notifications for anyone bound to
                // it.
                _calibrations.Clear();

                if (!File.Exists(_listFilePath))
                {
                    // On first use there is no manifest, so an empty one is written and the list
                    // stays empty.
                    WriteJson(new Dictionary<Guid, string>(), _listFilePath);
                    return;
                }

                var dict = ReadJson<Dictionary<Guid, string>>(_listFilePath);
                if (dict == null) return;
                // Records are added in manifest order, and their Index values come from the files
                // without renumbering; a manifest entry whose file is missing is skipped silently.
                foreach (var kv in dict)
                {
                    try
                    {
                        // The manifest value is the Name, which gives root/Name/Name.json.
                        string filePath = Path.Combine(_calibrationPath, kv.Value, kv.Value + ".json");
                        if (File.Exists(filePath))
                        {
                            var calib = ReadJson<CalibrationInfo>(filePath);
                            if (calib != null) _calibrations.Add(calib);
                        }
                    }
                    catch
                    {
                        // 忽略单项损坏
                    }
                }
            }
        }

        /// <summary>
        /// 将清单与各标定文件全部写盘
        /// </summary>
        public void SaveAll()
        {
            // Everything is written while holding the lock, with the manifest last; an IO
            // exception leaves the earlier record files already written and the manifest
            // unchanged.
            lock (_sync)
            {
                var dict = new Dictionary<Guid, string>();
                foreach (var calib in _calibrations)
                {
                    dict[calib.Id] = calib.Name;
                    string dir = Path.Combine(_calibrationPath, calib.Name);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    WriteJson(calib, Path.Combine(dir, calib.Name + ".json"));
                }
                WriteJson(dict, _listFilePath);
            }
        }

        /// <inheritdoc />
        public (bool Valid, double X, double Y, double U) ConvertPixelToPosition(
            (double X, double Y, double U) pixelCoord,
            double[] robotCoord, CalibrationInfo calib, RobotBrand robotBrand = RobotBrand.Normal)
        {
            double u = pixelCoord.U;
            // The matrix multiplies the column [X, Y, 1], so it needs three columns, and only the
            // first two results are used; for example, [[1,0,10],[0,1,20]] maps pixel (5,5) to
            // (15,25).
            Matrix<double> affine = Matrix<double>.Build.DenseOfArray(calib.AffineTransformationMaterial);
            // 固定朝下 / J2 / J4 安装时角度取反
            if (calib.CameraMount == CameraMount.FixedDown || calib.CameraMount == CameraMount.MobileJ2 || calib.CameraMount == CameraMount.MobileJ4)
            {
                // U is never put through the matrix; it only has its sign flipped for these three
                // mounts and otherwise passes through unchanged.
                u *= -1;
            }
            Vector<double> coord = affine * Vector<double>.Build.Dense(new[] { pixelCoord.X, pixelCoord.Y, 1.0 });
            // 以当前机械臂位姿为中心的旋转变换
            if (calib.CameraMount == CameraMount.MobileJ4)
            {
                double px = coord[0], py = coord[1];
                double rcx = robotCoord[0], rcy = robotCoord[1], theta = robotCoord[2];
                // Rotation is the robot's current angle minus MarkPoint.U, converted from degrees;
                // with theta 100 and MarkPoint.U 10, the 90° rotation turns offset (1,0) into
                // (0,1) before the robot XY is added.
                double angleRad = Math.PI * (theta - calib.MarkPoint.U) / 180.0;
                Matrix<double> rot = Matrix<double>.Build.DenseOfArray(new[,]
                {
                    { Math.Cos(angleRad), -Math.Sin(angleRad) },
                    { Math.Sin(angleRad),  Math.Cos(angleRad) }
                });
                // The offset is taken from the first calibration point's robot position, so
                // CalibPoints must not be empty and robotCoord needs at least three values.
                Vector<double> anchor = Vector<double>.Build.Dense(
                    new[] { px - calib.CalibPoints[0].Robot.X, py - calib.CalibPoints[0].Robot.Y });
                Vector<double> center = Vector<double>.Build.Dense(new[] { rcx, rcy });
                Vector<double> transformed = rot * anchor + center;
                coord = Vector<double>.Build.Dense(new[] { transformed[0], transformed[1] });
            }
            // 移动相机 + XY平台：无旋转，仅按机械臂当前位置平移
            else if (calib.CameraMount == CameraMount.MobileDown_XYPlatform)
            {
                double px = coord[0], py = coord[1];
                double rcx = robotCoord[0], rcy = robotCoord[1];
                // An angle of 0 makes rot the identity, so the result is coord minus
                // CalibPoints[0].Robot plus robot XY; for example, (105,50) with point (100,50)
                // and robot (200,0) gives (205,0).
                const double angleRad = 0;
                Matrix<double> rot = Matrix<double>.Build.DenseOfArray(new[,]
                {
                    { Math.Cos(angleRad), -Math.Sin(angleRad) },
                    { Math.Sin(angleRad),  Math.Cos(angleRad) }
                });
                Vector<double> anchor = Vector<double>.Build.Dense(
                    new[] { px - calib.CalibPoints[0].Robot.X, py - calib.CalibPoints[0].Robot.Y });
                Vector<double> center = Vector<double>.Build.Dense(new[] { rcx, rcy });
                Vector<double> transformed = rot * anchor + center;
                coord = Vector<double>.Build.Dense(new[] { transformed[0], transformed[1] });
            }
            else if (robotCoord != null)
            {
                // Any other mount with a robot pose is combined through ToolCoord.ComputeTool;
                // with a null robotCoord, the affine result is returned as is.
                double x = robotCoord[0], y = robotCoord[1], r = robotCoord[2];
                ToolCoord tool = new ToolCoord();
                // For the ProTon brand, the rotation sign is flipped before the tool computation.
                if (robotBrand == RobotBrand.ProTon) r *= -1;
                tool.ComputeTool(x, y, r, coord[0], coord[1]);
                coord = Vector<double>.Build.Dense(new[] { tool.X, tool.Y });
            }
            // This overload always reports Valid=true; only the Guid overload can report a missing
            // calibration.
            return (true, coord[0], coord[1], u);
        }

        /// <summary>
        /// 像素 -> 机械臂坐标（按标定 ID）；标定不存在时返回 Valid=false。
        /// </summary>
        public (bool Valid, double X, double Y, double U) ConvertPixelToPosition(
            (double X, double Y, double U) pixelCoord,
            double[] robotCoord, Guid calibId, RobotBrand robotBrand = RobotBrand.Normal)
        {
            var calib = GetCalibration(calibId);
            // An unknown Id gives (false, 0, 0, 0) without converting.
            if (calib == null) return (false, 0, 0, 0);
            return ConvertPixelToPosition(pixelCoord, robotCoord, calib, robotBrand);
        }

        public void Dispose()
        {
            try
            {
                // Saving during Dispose never throws to the caller, because any save exception is
                // swallowed.
                SaveAll();
            }
            catch
            {
                // 释放阶段忽略落盘异常
            }
            GC.SuppressFinalize(this);
        }
    }
}
