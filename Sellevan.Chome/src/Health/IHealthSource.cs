namespace Sellevan.Chome.Health
{
    /// <summary>
    /// Something that can report its own health for the health route.
    /// </summary>
    public interface IHealthSource
    {
        HealthReport GetHealth();
    }
}
