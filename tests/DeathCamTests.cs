/*
 * Checks the death camera: by default a Blast death is held in first person and clipped with its
 * cause, and the Vanilla setting logs no hold at all.
 */
using Xunit;

namespace LannoDor.Tests
{
    public class DeathCamTests
    {
        [Fact]
        public void A_death_is_held_in_first_person_and_clipped_with_its_cause()
        {
            using var crew = new Crew();
            crew.Run("land", "wait 2", "die Blast", "wait 3");
            Assert.Contains("DeathCam: holding FirstPerson", crew.Log);
            Assert.Contains("(BLAST)", crew.Log);
        }

        [Fact]
        public void The_vanilla_mode_leaves_the_camera_to_the_game()
        {
            using var crew = Crew.WithConfig("[Death Camera]\nDeath camera = Vanilla\n");
            crew.Run("land", "wait 2", "die Blast", "wait 3");
            Assert.DoesNotContain("DeathCam: holding", crew.Log);
        }
    }
}
