"""Stand-in for the complete edition's Test Lab helper. It only notes in the workspace's helpers.log
that it was started, with the time and its arguments."""
import os
import sys
import time

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "helpers.log"), "a") as log:
    log.write("%s sandbox/guided_lab.py %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), " ".join(sys.argv[1:])))
