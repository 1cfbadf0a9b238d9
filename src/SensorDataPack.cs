namespace BW_CE30_DS_V0._0._0
{
    /// <summary>
    /// One reading of the nearest obstacle
    /// </summary>
    public class SensorDataPack
    {
        /// <summary>
        /// Distance in cm.
        /// </summary>
        public int DistN { get; set; }

        /// <summary>
        /// Angle in degrees, left of centre negative.
        /// </summary>
        public int DegreeN { get; set; }
    }
}
