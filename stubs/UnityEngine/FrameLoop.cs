// Stand-in for Unity's player loop: a plain frame loop that a host program calls. Each frame
// calls Start once on new behaviours, sends OnTriggerStay to the behaviours of each trigger that
// a player's collider (a CharacterController) overlaps, then Update (navigation agents move in
// theirs), the coroutines, LateUpdate, each camera's
// render events and OnGUI (one Repaint event, with GUI.Drawn cleared first), runs the timed
// destroys and advances Time. Only active and enabled behaviours get the messages; as in Unity,
// an exception in one is logged and the frame goes on.
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class FrameLoop
    {
        // A snapshot: behaviours added during a pass wait for the next one. Each is checked again
        // as its turn comes, since an earlier one may have disabled or destroyed it.
        private static Behaviour[] Running() => Object.Live.OfType<Behaviour>().Where(b => b is MonoBehaviour || b is AI.NavMeshAgent).ToArray();

        private static void Send(Behaviour behaviour, string message, Collider other = null)
        {
            try { if (other) behaviour.Message(message, other); else behaviour.Message(message); }
            catch (System.Reflection.TargetInvocationException exception) { Debug.LogException(exception.InnerException); }
        }

        private static void Send(string message)
        {
            foreach (Behaviour behaviour in Running()) if (behaviour.isActiveAndEnabled) Send(behaviour, message);
        }

        public static void Run(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                foreach (Behaviour behaviour in Running())
                    if (!behaviour.started && behaviour.isActiveAndEnabled) { behaviour.started = true; Send(behaviour, "Start"); }
                foreach (var (trigger, other) in Physics.TriggerContacts())
                    foreach (MonoBehaviour behaviour in trigger.GetComponents<MonoBehaviour>())
                        if (behaviour.isActiveAndEnabled) Send(behaviour, "OnTriggerStay", other);
                Send("Update");
                Coroutines.Step();
                Send("LateUpdate");
                foreach (Camera camera in Object.Live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray()) RenderPipelineManager.RenderCamera(camera);
                GUI.Drawn.Clear();
                Event.current = new Event { type = EventType.Repaint };
                Send("OnGUI");
                Object.DestroyDue();
                Time.time += Time.deltaTime;
                Time.unscaledTime += Time.unscaledDeltaTime;
                Time.frameCount++;
            }
        }
    }
}
