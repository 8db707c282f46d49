import json, os, sys, tempfile, time
from subprocess import DEVNULL, Popen, run
root = os.getcwd()
exe = root + "/build/IronWatchService.exe"
run(["dotnet", "build", "src/windows/ironwatch-service", "-o", "build"], check=True, stdout=DEVNULL)
os.environ["PATH"] = root + "/stubs:" + os.environ["PATH"]
os.chdir(tempfile.mkdtemp())

def until(test):
    end = time.time() + 60
    while not test() and time.time() < end:
        time.sleep(0.1)
    return test()

def read(name):
    return open(name).read() if os.path.exists(name) else ""

def pids():
    return [name for name in os.listdir() if name.isdigit()]

def service(child, **extra):
    global process
    open("child.py", "w").write("import os, subprocess, sys, time\nopen(str(os.getpid()), 'w')\n" + child)
    json.dump(dict(python=sys.executable, arguments="child.py a b", working_directory=os.getcwd(), environment={"S": "s", "N": 5}, **extra), open("config", "w"))
    process = Popen(["mono-service", "--no-daemon", "-l:lock", exe, "IronWatch", os.path.abspath("config")])

def stopped():
    until(lambda: int(read("/proc/%d/status" % process.pid).split("SigCgt:")[-1].split()[0], 16) & 0x4000)
    process.terminate()
    return process.wait(60) == 0 and until(lambda: all(read("/proc/%s/stat" % pid).split(") ")[-1][:1] in "Z" for pid in pids()))

def start():
    service("open('seen', 'w').write(repr([sys.argv, os.getcwd(), os.environ['S'], os.environ['N']]))\ntime.sleep(99)")
    return until(lambda: read("seen")) == repr([["child.py", "a", "b"], os.getcwd(), "s", "5"])

def child_exits_later():
    service("time.sleep(3)")
    return process.wait(60) == 1

def child_exits_at_once():
    service("")
    return process.wait(60) == 1

def wrong_arguments():
    return b"Expected fixed service name and configuration file" in run(["mono", exe, "IronWatch"], capture_output=True, timeout=60).stderr

def graceful_stop():
    service("while not os.path.exists('stop'): time.sleep(0.1)", stop_file=os.path.abspath("stop"))
    return stopped() and read("stop") == "stop"

def forced_stop():
    service("open(str(subprocess.Popen(['sleep', '99']).pid), 'w')\ntime.sleep(99)")
    return until(lambda: len(pids()) == 2) and stopped()

cases = (start, child_exits_later, child_exits_at_once, wrong_arguments, graceful_stop, forced_stop)
passed = 0
for case in cases:
    try:
        result = case()
    except Exception as error:
        result = print(error)
    passed += bool(result)
    print(case.__name__, "passed" if result else "FAILED")
    process.kill()
    process.wait()
    run(["kill", "-9", *pids()], stderr=DEVNULL)
    for name in os.listdir():
        os.remove(name)
print(passed, "passed,", len(cases) - passed, "failed")
sys.exit(passed < len(cases))
