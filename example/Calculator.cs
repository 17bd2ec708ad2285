/*
 * Sample service whose public methods marked WebMethod are the operations ClassExtractor finds by
 * reflection. The double Add gets its own message name so that the two overloads can be told
 * apart.
 */
using SoapAttributes;

namespace Calc
{
    /// <summary>
    /// Only public instance fields are written into answers, one element each, so a value held in a
    /// property would be left out.
    /// </summary>
    public class Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// The example web service, served by Calc.asmx.
    /// </summary>
    public class Calculator
    {
        [WebMethod]
        public int Add(int a, int b)
        {
            return a + b;
        }

        [WebMethod(MessageName = "AddDouble")]
        public double Add(double a, double b)
        {
            return a + b;
        }

        [WebMethod]
        public string Greet(string name)
        {
            return "Hello, " + name;
        }

        [WebMethod]
        public Point MakePoint(int x, int y)
        {
            Point point = new Point();
            point.X = x;
            point.Y = y;
            return point;
        }

        [WebMethod]
        public Point[] MakeLine(int length)
        {
            // A length of 0 gives an empty array, and a negative length throws OverflowException.
            Point[] line = new Point[length];
            for (int i = 0; i < length; i++)
            {
                line[i] = MakePoint(i, i);
            }
            return line;
        }

        [WebMethod]
        public void Reset()
        {
        }
    }
}
