/*
 * Start takes argument strings, Stop takes a StopAction, and both return bool.
 */
using System;

public enum StopAction
{
    StopNormal = 1,
    StopImmediately = 2
}

namespace BelneZa
{
	public interface IWorker
	{
        bool Start(String[] args);
        bool Stop(StopAction action);
    }
}
