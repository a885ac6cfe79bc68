/*
 * Small numeric helpers over OpenCvSharp points and float arrays: a midpoint and an ordinary
 * least-squares line fit.
 */
using OpenCvSharp;

namespace DORNEVIA.Utilities
{
    public class MathUtils
    {
        public static Point2f GetAverage(Point2f p1, Point2f p2)
        {
            return new Point2f((p1.X + p2.X) / (2.0f), (p1.Y + p2.Y) / (2.0f));
        }

        /// <summary>
        /// Reads n = xVals.Length entries from both arrays. Example: x {1,2,3} and y {2,4,6} give
        /// ssX 2, ssY 8 and ssXY 4, so slope 2, intercept 0 and rSquared 1. Empty input or
        /// all-equal x values make ssX zero and the results NaN or infinite.
        /// </summary>
        public static void LinearRegression(float[] xVals, float[] yVals, out double rSquared, out double yIntercept, out double slope)
        {
            double CrossSum = 0;
            double SumX = 0; double SumY = 0; double SumXSq = 0; double SumYSq = 0;

            double ssX, ssY;

            int n = xVals.Length;
            int ii = 0;
            for (ii = 0; ii < n; ii++)
            {
                float ChX = xVals[ii];
                float ChY = yVals[ii];

                SumX += ChX;
                SumY += ChY;

                SumXSq += ChX * ChX;
                SumYSq += ChY * ChY;

                CrossSum += ChX * ChY;
            }


            double meanx = 1.0 / n;

            double meanX = SumX * meanx;
            double meanY = SumY * meanx;
            ssX = SumXSq - SumX * meanX;
            ssY = SumYSq - SumY * meanY;

            double ssXY = CrossSum - meanY * SumX;

            double nssX = 1d / ssX;



            slope = ssXY * nssX;
            yIntercept = meanY - slope * meanX;
            rSquared = ssXY * ssXY * nssX / ssY;
        }
    }
}
