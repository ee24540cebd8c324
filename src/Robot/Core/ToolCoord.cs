using System;
using MathNet.Numerics.LinearAlgebra;

namespace BelreTo.Robot.Core
{
    /// <summary>
    /// 工具坐标换算：X/Y 为法兰坐标系下的工具偏移，角度单位为度
    /// </summary>
    public class ToolCoord
    {
        /// <summary>工具偏移 X</summary>
        public double X { get; private set; }

        /// <summary>工具偏移 Y</summary>
        public double Y { get; private set; }

        /// <summary>
        /// 设置工具偏移
        /// </summary>
        public void SetTool(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// 法兰位于 (x, y)、转角 r 时，点 (px, py) 在法兰坐标系下的偏移
        /// </summary>
        public void ComputeTool(double x, double y, double r, double px, double py)
        {
            var t = Rotation(-r) * Vector<double>.Build.Dense(new[] { px - x, py - y });
            SetTool(t[0], t[1]);
        }

        /// <summary>
        /// 由同一物理点对应的两个法兰位姿求工具偏移：p0 + R(u1)·t = p1 + R(u2)·t
        /// </summary>
        public void ComputeTool(Vector<double> p0, Vector<double> p1, double u1, double u2)
        {
            var t = (Rotation(u1) - Rotation(u2)).Solve(p1 - p0);
            SetTool(t[0], t[1]);
        }

        /// <summary>
        /// 法兰位于 p、转角 u 时工具点的坐标：p + R(u)·(X, Y)
        /// </summary>
        public Vector<double> GetToolnCoord(Vector<double> p, double u)
        {
            return p + Rotation(u) * Vector<double>.Build.Dense(new[] { X, Y });
        }

        /// <summary>
        /// 二维旋转矩阵（角度为度）
        /// </summary>
        private static Matrix<double> Rotation(double degree)
        {
            double a = degree * Math.PI / 180;
            return Matrix<double>.Build.DenseOfArray(new[,]
            {
                { Math.Cos(a), -Math.Sin(a) },
                { Math.Sin(a),  Math.Cos(a) }
            });
        }
    }
}
