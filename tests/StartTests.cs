using RoR2;
using Xunit;

namespace PlagueDoctor.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartBuildsTheDoctor()
        {
            CharacterBody doctor = Game.NewRun();
            Assert.Contains("Plague Doctor built.", Game.StartOutput);
            Assert.Equal(130f, doctor.healthComponent.health);
        }
    }
}
