/*
 * Holds an Exit action given at construction; its setter is private, so it can't be replaced
 * afterwards.
 */
using System;

namespace weldavik.webupdate.client
{
    public class ApplicationCallbacks
    {
        public Action Exit
        {
            get;
            private set;
        }

        public ApplicationCallbacks(Action exit)
        {
            Exit = exit;
        }
    }
}
