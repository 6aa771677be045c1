namespace _fenlaVik.Values
{
    /// <summary>
    /// The value of a SCOORD content item: flat x, y image coordinates and their graphic type.
    /// </summary>
    internal class GraphicData
    {
        public float[] Coordinates { get; }
        public GraphicTypes Type { get; }

        public GraphicData(float[] Coordinates, GraphicTypes Type)
        {
            this.Coordinates = Coordinates;
            this.Type = Type;
        }
    }
}
