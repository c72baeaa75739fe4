/*
 * Holds no state or behavior; its only member is an empty parameterless constructor.
 */
namespace ValbeRia.Managers;

public class AnnotationManager
{
    public AnnotationManager()
    {
    }
}
