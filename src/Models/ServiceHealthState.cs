/*
 * Three-way health state; Unknown is the zero default.
 */
namespace StartScreen.Models
{
    internal enum ServiceHealthState
    {
        Unknown,
        Healthy,
        Incident
    }
}
