namespace TimeTracking.Model.DTO
{
    /// <summary>
    /// One record of a batch save answer: the local id that was sent and the server's id for it.
    /// </summary>
    public class BatchSaveResultItemDTO
    {
        public int? MyLocalId { get; set; }
        public int? ServerId { get; set; }
        public bool Success { get; set; }
    }
}
