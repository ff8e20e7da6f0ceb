/*
 * Records one card-reader login attempt: the card code read, the terminal it came from, when it
 * happened and whether it succeeded.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TimeTracking.Model
{
    public class CardLogin
    {
        public CardLogin()
        {

        }

        [Key]
        public int Id { get; set; }

        [MaxLength(64)]
        public string CardCode { get; set; }

        public bool Successful { get; set; }

        [MaxLength(64)]
        public string TerminalId { get; set; }

        public DateTime LoginAt { get; set; }
    }
}
