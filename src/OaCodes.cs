namespace RaldeRix.Control
{
    // Code sets of the office-automation (task) screens. The numbers are those that the other
    // screens pass for the same lists: NewClassWindow's class kinds, FlagWindow's flag class of
    // tasks (TaskManagement passes 20), the task reasons' class (TaskManagement passes 11).

    /// <summary>
    /// The kind of object a task is about (the object_type list of the task form).
    /// </summary>
    enum EnumOaObject
    {
        provider = 1,
        clerk = 2,
        express = 3,
    }

    /// <summary>
    /// The lists a task uses: NewClassWindow's kinds (0 responsible departments, 2 task classes)
    /// and the flag class of tasks.
    /// </summary>
    enum EnumOaClass
    {
        dept = 0,
        task = 2,
        flag = 20,
    }

    /// <summary>
    /// The class of operation reasons (ReasonListWindow's reason_type) of tasks.
    /// </summary>
    enum EnumOaReasonType
    {
        task = 11,
    }
}
