/*
 * Result of a batch save: an overall success flag plus per-item results, with Items starting as an
 * empty list.
 */
using System.Collections.Generic;

namespace TimeTracking.Model.DTO
{
    public class BatchSaveResultDTO
    {
        public bool Success { get; set; }
        public List<BatchSaveResultItemDTO> Items { get; set; } = new List<BatchSaveResultItemDTO>();
    }
}
