/*
 * Contract for a disposable store of CalibrationInfo records keyed by Guid, with load and save of
 * the whole set and pixel-to-robot conversion by record or by Id.
 */
using System;
using System.Collections.Generic;
using BelreTo.Robot.Enums;
using BelreTo.Vision.Calibration.Models;

namespace BelreTo.Vision.Calibration.Interfaces
{
    /// <summary>
    /// Both ConvertPixelToPosition overloads report success in Valid and default robotBrand to
    /// HIWIN, so callers should check Valid before using X, Y and U.
    /// </summary>
    public interface ICalibrationService : IDisposable
    {
        IReadOnlyCollection<CalibrationInfo> GetAllCalibrations();
        CalibrationInfo GetCalibration(Guid id);
        CalibrationInfo AddOrUpdateCalibration(CalibrationInfo calib);
        bool RemoveCalibration(Guid id);
        void LoadAll();
        void SaveAll();

        (bool Valid, double X, double Y, double U) ConvertPixelToPosition(
            (double X, double Y, double U) pixelCoord,
            double[] robotCoord,
            CalibrationInfo calib,
            RobotBrand robotBrand = RobotBrand.HIWIN);

        (bool Valid, double X, double Y, double U) ConvertPixelToPosition(
            (double X, double Y, double U) pixelCoord,
            double[] robotCoord,
            Guid calibId,
            RobotBrand robotBrand = RobotBrand.HIWIN);
    }
}
