/*
 * Handler signatures for progress-message and profile-deletion events, each taking a sender and
 * typed arguments.
 */
namespace ProfileManagement.Core
{
    public delegate void ProgressMessageEventHandler(object sender, ProgressMessageEventArgs e);
    public delegate void DeletingProfileEventHandler(object sender, DeletingProfileEventArgs e);
}
