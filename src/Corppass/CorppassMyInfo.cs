/*
 * Declares CorppassMyInfo as a record with no parameters or members.
 */
namespace singpass_client.Corppass;

public record CorppassMyInfo;
