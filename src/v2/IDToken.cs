/*
 * Holds nullable identity fields as a record, so two instances with equal property values compare
 * equal. Any field may be left unset.
 */
namespace singpass_client.v2 {
    public record IDToken {
        public string? Name { get; set; }
        public string? NRIC { get; set; }
        public string? Email { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string? Type { get; set; }
        public string? AttType { get; set; }
        public string? AttRegNumber { get; set; }
        public string? AttCOI { get; set; }
        public string? AttName { get; set; }
        public string? AttUENStatus { get; set; }
    }
}
