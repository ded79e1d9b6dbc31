-- The game's Lua side: ScriptManager runs Update each frame, SdkHelper hands SDK events to OnSdkEvent.
local main = {}
local frame = 0

function main.Update()
    frame = frame + 1
    if frame % 60 == 0 then
        print("main: frame " .. frame)
    end
end

function main.OnSdkEvent(ev, params)
    print("main: sdk event " .. ev)
end

return main
