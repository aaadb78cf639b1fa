namespace MMO.Shared.World {
    public enum CellType : byte {
        /// <summary>
        /// Void is 0, so a default-valued cell is Void.
        /// </summary>
        Void = 0,
        Floor = 1,
        Obstacle = 2,
        LowObstacle = 3,
    }
}
