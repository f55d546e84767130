using System.Text;

namespace TelteFen.Tools
{
    public static class Extensions
    {
        //[empty the builder, then append]
        public static StringBuilder ClearAppend(this StringBuilder sb, string value)
        {
            return sb.Clear().Append(value);
        }

        //[the number made negative]
        public static int NegativeNumber(this int value)
        {
            // Math.Abs throws OverflowException for int.MinValue. Zero stays zero, and both 5 and
            // -5 give -5.
            return -Math.Abs(value);
        }
    }
}
