using System;
using System.Globalization;
using System.Text;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// Klasse für den Umgang mit der CAD Trafomatrix (AMatrix) bei Instanzen.
    /// </summary>
    public class TransformationMatrix
    {
        /// <summary>
        /// SetValue fills both arrays together. Cells never set read as null strings and 0.0.
        /// </summary>
        private readonly string[,] _stringValues = new string[_trafoMatrixSize, _trafoMatrixSize];
        private readonly double[,] _doubleValues = new double[_trafoMatrixSize, _trafoMatrixSize];
        /// <summary>
        /// The static constructor sets this to 4 before any instance exists, so the instance array
        /// initializers above always get 4x4 arrays.
        /// </summary>
        private static       int   _trafoMatrixSize;
        private static       NumberFormatInfo _nfi;
        private static CultureInfo _cultureFormat;

        static TransformationMatrix()
        {
            _trafoMatrixSize = 4;
            // Values are written with "." as the decimal separator and read back with en-GB, which
            // also uses ".". This keeps the strings independent of the machine's culture.
            _nfi = new NumberFormatInfo();
            _cultureFormat = new CultureInfo("en-GB");
            _nfi.NumberDecimalSeparator = ".";

        }
        
        /// <returns>
        /// Returns "true" when the transformations (AMatrix) are equal, "false" otherwise
        /// </returns>
        public static bool CompareTransformation(
            double[,] TrMatrix,
            double[] TrVec,

            double[,] TrMatrixComp,
            double[] TrVecComp)
        {
            // Translations must match component by component within 1e-5. For rotations, each row
            // of TrMatrix is dotted with each row of TrMatrixComp, and the result must be the
            // identity within 1e-5. This equals matrix equality only for orthonormal rotations.
            // Two identical matrices with a uniform scale of 2 give 4 on the diagonal and compare
            // unequal. Both arrays must be at least 3x3 and both vectors at least length 3.
            double diffDelta = 1.0E-05;
            for (int hrIt = 0; hrIt < 3; hrIt++)
            {
                if (Math.Abs(TrVec[hrIt] - TrVecComp[hrIt]) > diffDelta)
                    return false;

                for (int spIt = 0; spIt < 3; spIt++)
                {
                    double scalarTr =
                          TrMatrix[hrIt, 0] * TrMatrixComp[spIt, 0]
                        + TrMatrix[hrIt, 1] * TrMatrixComp[spIt, 1]
                        + TrMatrix[hrIt, 2] * TrMatrixComp[spIt, 2];

                    if (hrIt == spIt)
                    { //Diagonale
                        if (scalarTr < (1.0 - diffDelta) || scalarTr > (1.0 + diffDelta))
                            return false;
                    }
                    else
                    { //anderes Element
                        if (scalarTr < (0.0 - diffDelta) || scalarTr > (0.0 + diffDelta))
                            return false;
                    }
                }
            }
            return true;
        } //end of CompareTransformation()

        /// <summary>
        /// Setzt in der Trafomatrix an der gegebenen Position x/y den Matrix-Wert value
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="value"></param>
        public void SetValue(int x, int y, double value)
        {
            // Indices must be 0..3. Negative values pass this check and fail in the array access
            // with IndexOutOfRangeException instead.
            if (x >= _trafoMatrixSize || y >= _trafoMatrixSize)
            {
                throw new PwbException("TransformationMatrix.SetValue -> (" + x + "/" + y + ") not valid !");
            }

            _doubleValues[x, y] = value;
            _stringValues[x, y] = value.ToString(_nfi);
        }

        /// <summary>
        /// Setzt in der Trafomatrix an der gegebenen Position x/y den Matrix-Wert value
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="value"></param>
        public void SetValue(int x, int y, string value)
        {
            if (x >= _trafoMatrixSize || y >= _trafoMatrixSize)
            {
                throw new PwbException("TransformationMatrix.SetValue -> (" + x + "/" + y + ") not valid !");
            }

            // The text is stored verbatim, so "1.50" stays "1.50", whereas SetValue(double 1.5)
            // stores "1.5". The string is assigned before parsing. On a FormatException the string
            // cell already holds the new text while the double keeps its old value.
            _stringValues[x, y] = value;
            _doubleValues[x, y] = Convert.ToDouble(value, _cultureFormat);
        }

        /// <summary>
        /// Liefert den in der Trafomatrix an der gegebenen Position x/y gespeicherten Matrixwert als String zurück
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public string GetStringValue(int x, int y)
        {
            if (x >= _trafoMatrixSize || y >= _trafoMatrixSize)
            {
                throw new PwbException("TransformationMatrix.GetStringValue -> (" + x + "/" + y + ") not valid !");
            }

            return _stringValues[x, y];
        }

        /// <summary>
        /// Liefert den in der Trafomatrix an der gegebenen Position x/y gespeicherten Matrixwert als double zurück
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public double GetValue(int x, int y)
        {
            if (x >= _trafoMatrixSize || y >= _trafoMatrixSize)
            {
                throw new PwbException("TransformationMatrix.GetValue -> (" + x + "/" + y + ") not valid !");
            }

            return _doubleValues[x, y];
        }

        /// <summary>
        /// Returns the name of the CAD-Transformation Matrix - Attribute
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static string GetAttrName(int x, int y)
        {
            //z.B. CadMatrix11

            if (x >= _trafoMatrixSize || y >= _trafoMatrixSize)
            {
                throw new PwbException("TransformationMatrix." + " -> (" + x + "/" + y + ") not valid !");
            }

            // The name is 1-based: GetAttrName(3, 0) returns "CadMatrix41".
            return "CadMatrix" + (x + 1).ToString() + (y + 1).ToString();
        }

        /// <summary>
        /// Extracts the position and orienatoion as double values out of the transformation matrix
        /// </summary>
        /// <param name="position"></param>
        /// <param name="orientation"></param>
        private void ToPositionAndOrientation(out double[] position, out double[,] orientation, bool useCorrectedMatrixFormat = true)
        {
            // Row 3 holds the translation in both formats. The corrected format takes the rotation
            // rows as stored; the other format transposes them.
            if (useCorrectedMatrixFormat)
            {
                position = new double[]
                {
                    this.GetValue(3, 0),
                    this.GetValue(3, 1),
                    this.GetValue(3, 2)
                };

                orientation = new double[,]
                {
                    { this.GetValue(0, 0), this.GetValue(0, 1), this.GetValue(0, 2) },
                    { this.GetValue(1, 0), this.GetValue(1, 1), this.GetValue(1, 2) },
                    { this.GetValue(2, 0), this.GetValue(2, 1), this.GetValue(2, 2) },
                };
            }
            else
            {
                position = new double[]
                {
                    this.GetValue(3, 0),
                    this.GetValue(3, 1),
                    this.GetValue(3, 2)
                };

                orientation = new double[,]
                {
                    { this.GetValue(0, 0), this.GetValue(1, 0), this.GetValue(2, 0) },
                    { this.GetValue(0, 1), this.GetValue(1, 1), this.GetValue(2, 1) },
                    { this.GetValue(0, 2), this.GetValue(1, 2), this.GetValue(2, 2) },
                };
            }

        }

        /// <summary>
        /// Extracts the position and orientation as double values out of the transformation matrix
        /// </summary>
        public void ToPositionAndOrientation(
          out double positionX,     // Position x
          out double positionY,     // Position y
          out double positionZ,     // Position z

          out double orientationXx, // Orientation x > x
          out double orientationYx, // Orientation x > y
          out double orientationZx, // Orientation x > z

          out double orientationXy, // Orientation y > x
          out double orientationYy, // Orientation y > y
          out double orientationZy, // Orientation y > z

          out double orientationXz, // Orientation z > x
          out double orientationYz, // Orientation z > y
          out double orientationZz, // Orientation z > z

          bool useCorrectedMatrixFormat = true)
        {
            // The translation is always read from row 3, whatever the format flag says.
            positionX = this.GetValue(3, 0);
            positionY = this.GetValue(3, 1);
            positionZ = this.GetValue(3, 2);

            if (useCorrectedMatrixFormat)
            {
                // In this format the x-triple (Xx, Yx, Zx) is read down column 0. The other format
                // reads it along row 0.
                orientationXx = this.GetValue(0, 0);
                orientationYx = this.GetValue(1, 0);
                orientationZx = this.GetValue(2, 0);

                orientationXy = this.GetValue(0, 1);
                orientationYy = this.GetValue(1, 1);
                orientationZy = this.GetValue(2, 1);

                orientationXz = this.GetValue(0, 2);
                orientationYz = this.GetValue(1, 2);
                orientationZz = this.GetValue(2, 2);
            }
            else
            {
                orientationXx = this.GetValue(0, 0);
                orientationYx = this.GetValue(0, 1);
                orientationZx = this.GetValue(0, 2);

                orientationXy = this.GetValue(1, 0);
                orientationYy = this.GetValue(1, 1);
                orientationZy = this.GetValue(1, 2);

                orientationXz = this.GetValue(2, 0);
                orientationYz = this.GetValue(2, 1);
                orientationZz = this.GetValue(2, 2);
            }
        }

        /// <summary>
        /// Deep Matrix Compare Method
        /// </summary>
        /// <returns>
        /// returns "true" when the transformation matrix' are identical, "false" otherwise.
        /// </returns>
        public bool IsEqualTo(TransformationMatrix trafoMatrixToCompare)
        {
            // Both sides are always read in the corrected format, so the format flag has no effect
            // on equality. A null argument throws NullReferenceException.
            ToPositionAndOrientation(out double[] thisTransVec, out double[,] thisTransMat, true);
            trafoMatrixToCompare.ToPositionAndOrientation(out double[] compTransVec, out double[,] compTransMat, true);

            return CompareTransformation(thisTransMat, thisTransVec, compTransMat, compTransVec);
        }

        /// <summary>
        ///Gibt die Trafomatrix als String aus.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Each row is printed as four bracketed values on its own tab-indented line. Cells
            // never set print as "[]".
            StringBuilder builder = new StringBuilder("\n\t");
            for (int itX = 0; itX < _trafoMatrixSize; itX++)
            {
                for (int itY = 0; itY < _trafoMatrixSize; itY++)
                {
                    builder.Append("[" + this.GetStringValue(itX, itY) + "]");
                }
                if (itX < (_trafoMatrixSize - 1))
                {
                    builder.Append("\n\t");
                }
            } //end of alle x
            return builder.ToString();
        }

    }
}
