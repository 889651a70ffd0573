/*
 * Names four worker states, each pinned to a fixed integer value.
 */
using System;

namespace DRAVOLIN.Memory
{
    public enum WORKER_STATE { UNKNOWN = 0, VACANT = 10, RESERVED = 20, PENDING = 50 }
}
