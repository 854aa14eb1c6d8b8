/*
 * Contract for sharing an image given by its Uri, with an Action argument.
 */
using System;

namespace VallaVex.Social
{
    public interface IImageShareService
    {
        void Share(Uri imageLocation, Action imageSharedAction);
    }
}
