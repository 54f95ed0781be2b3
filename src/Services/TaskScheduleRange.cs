/*
 * Start and end dates, each flagged when derived rather than set.
 */
using ProjectManager.Models;

namespace ProjectManager.Services;

public readonly record struct TaskScheduleRange(
    DateOnly Start,
    DateOnly End,
    bool StartDerived,
    bool EndDerived);
