using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

public class MacroProject
{
    public List<Macro> Macros = new List<Macro>();
    public int EventDelay = 33;
}

public class Macro
{
    public string Name, StartKey, StopKey;
    public List<MacroEvent> Events = new List<MacroEvent>();
    public int Repeat = 1;

    public Macro Clone()
    {
        XmlSerializer serializer = new XmlSerializer(typeof(Macro));
        using (MemoryStream stream = new MemoryStream())
        {
            serializer.Serialize(stream, this);
            stream.Position = 0;
            return (Macro)serializer.Deserialize(stream);
        }
    }
}

public class MacroEvent
{
    public string Type, Key, Action, DelayMode, WaitKey, Text, ImagePath, ConditionMode, FailureAction;
    public int Probability, X, Y, Wheel, RandomX, RandomY, DelayMs, RandomPercent, TargetHour, TargetMinute, TargetSecond;
    public int R, G, B, Tolerance, RetryIntervalMs, RetryCount, Repeat;
    public bool Absolute, WaitKeyRelease, WaitCtrl, WaitAlt, WaitShift, ConditionInvert, Parallel;

    public override string ToString()
    {
        string at = " (" + X + ", " + Y + ")", color = R + "," + G + "," + B + at + " 편차 " + Tolerance;
        if (Type == "Keyboard") return "키보드: " + Key + " " + Action + (Probability > 0 && Probability < 100 ? " 확률 " + Probability + "%" : "");
        if (Type == "Mouse") return "마우스: " + (Action == "휠" ? "휠 " + Wheel : Action + at) + (RandomX > 0 || RandomY > 0 ? " 랜덤 영역 " + RandomX + ", " + RandomY : "");
        if (Type == "Delay" && DelayMode == "Clock") return "지연 시각: " + TargetHour.ToString("00") + ":" + TargetMinute.ToString("00") + ":" + TargetSecond.ToString("00");
        if (Type == "Delay" && DelayMode == "Key") return "키 입력 대기: " + (WaitCtrl ? "Ctrl+" : "") + (WaitAlt ? "Alt+" : "") + (WaitShift ? "Shift+" : "") + WaitKey + (WaitKeyRelease ? " 뗄 때" : "");
        if (Type == "Delay" && DelayMode == "Color") return "화면 색 대기: " + color;
        if (Type == "Delay") return "시간 지연: " + DelayMs / 1000.0 + "초" + (RandomPercent > 0 ? " 랜덤 지연 +" + RandomPercent + "%" : "");
        if (Type == "Text") return "문자열: " + (Text ?? "").Replace("\r", "").Replace("\n", " ");
        if (Type == "ImageCondition") return "이미지: " + ImagePath;
        if (Type == "ColorCondition") return "색상: " + color;
        if (Type == "Condition") return "조건문: " + (ConditionMode == "Image" ? "이미지 " + ImagePath : "색상 " + color) + (ConditionInvert ? ", 조건이 안 맞으면 계속" : ", 조건이 맞으면 계속") + (FailureAction == "Continue" ? ", 실패해도 계속" : ", 실패하면 중지") + ", 재확인 " + RetryCount + "회";
        if (Type == "Call") return "매크로 호출: " + Text + (Parallel ? " (병렬 실행)" : " (순차적 실행)");
        if (Type == "StopMacro") return "매크로 실행 중단: " + Text;
        if (Type == "RepeatStart") return "반복구간으로 들어감: " + Repeat + "회";
        if (Type == "RepeatEnd") return "반복구간에서 나옴";
        if (Type == "CriticalEnter") return "독점실행구간으로 들어감";
        if (Type == "CriticalLeave") return "독점실행구간에서 나옴";
        return Type;
    }
}
