/*
 * Scene load modes; Single is 0, so it is the default.
 */
using System;

namespace MelreTra.SceneManagement;

public enum LoadSceneMode
{
    Single = 0,
    Additive = 1,
}
