"""Stand-in for the complete edition's signed small-update installer; there is no update server here.
It only notes in helpers.log beside it that it was started, with the time and its arguments."""
import os
import sys
import time

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "helpers.log"), "a") as log:
    log.write("%s apply_app_patch.py %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), " ".join(sys.argv[1:])))
