/*
 * Declares an empty state class holding nothing beyond a parameterless constructor.
 */
namespace ValbeRia.States
{
    public class AnnotationState
    {
        public AnnotationState() { }
    }
}
