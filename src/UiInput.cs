using UnityEngine;

/// <summary>
/// Menu keys read from the keyboard: Enter submits, Escape cancels, the arrows move, and Left Shift
/// changes a value like Right.
/// </summary>
public static class UiInput
{
    public static bool SubmitDown()
    {
        return Input.GetKeyDown(KeyCode.Return);
    }

    public static bool CancelDown()
    {
        return Input.GetKeyDown(KeyCode.Escape);
    }

    public static float ReadVertical()
    {
        float vertical = 0f;
        if (Input.GetKey(KeyCode.UpArrow))
        {
            vertical += 1f;
        }

        if (Input.GetKey(KeyCode.DownArrow))
        {
            vertical -= 1f;
        }

        return vertical;
    }

    public static float ReadHorizontal()
    {
        float horizontal = 0f;
        if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.LeftShift))
        {
            horizontal += 1f;
        }

        if (Input.GetKey(KeyCode.LeftArrow))
        {
            horizontal -= 1f;
        }

        return horizontal;
    }
}
