/*
 * Pairs an actor name with a photo path; both start empty.
 */
namespace PririFen.Models;

public class ActorPhotoViewModel
{
    public string Name { get; set; } = "";

    public string PhotoPath { get; set; } = "";
}
