namespace Shared.Util;

public static class LotUtil
{
    public static string GenerateHatcheryCode(string seriesCode, DateTime layDate, string eggProducerCode)
    {
        return seriesCode + layDate.ToString("yyMMdd") + eggProducerCode;
    }

    public static string GenerateDefaultCode(string seriesCode)
    {
        return seriesCode + DateTime.Now.ToString("yyMMddHHmmss");
    }
}
