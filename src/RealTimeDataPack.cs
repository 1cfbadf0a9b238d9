namespace BW_CE30_DS_V0._0._0
{
    /// <summary>
    /// One row of the data table
    /// </summary>
    public class RealTimeDataPack
    {
        public string Dist { get; set; }
        public string Degree { get; set; }
    }
}
