// Stand-in for BioLab's MCC SDK (BioLab.Biometrics.Mcc.Base): the templates that MccSdk hands out as object.
namespace BioLab.Biometrics.Mcc.Base
{
    public record Minutia(double X, double Y, double Direction);

    public record MccTemplate(Minutia[] Minutiae, byte[][] Cylinders);

    public record ProtectedTemplate(int Bits, byte[][] Cylinders);
}
